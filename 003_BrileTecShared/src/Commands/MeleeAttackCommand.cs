/*
 * Packs one melee swing: the attacker id, position and facing at the moment of attack, the slash's
 * length, width and inner offset, the weapon template the client predicted with, and the issuing
 * tick. Serialize and Deserialize walk these eight fields in the same order, two of them as
 * Vector3, and GetSerializedSize returns their fixed total.
 */
using System.Numerics;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>
/// 玩家近战攻击 Command。
/// <para>载荷携带攻击者位置和朝向方向。
/// 服务端 CombatSystem 在 tick 中通过 SpatialHashSystem 查询范围内的 CombatCore 实体，
/// 应用本地攻击力减少目标 Health。</para>
/// </summary>
public struct MeleeAttackCommand : IGameCommand
{
    /// <summary>攻击者实体 ID。</summary>
    public int AttackerEntityId { get; private set; }

    /// <summary>攻击者位置（出手时刻）。</summary>
    public Vector3 AttackerPosition { get; private set; }

    /// <summary>攻击方向（归一化，水平面）。</summary>
    public Vector3 Direction { get; private set; }

    /// <summary>程序化生成的劈刺长度。</summary>
    public float SlashLength { get; private set; }

    /// <summary>程序化生成的劈刺宽度。</summary>
    public float SlashWidth { get; private set; }

    /// <summary>劈刺起手相对角色的内侧偏移。</summary>
    public float InnerOffset { get; private set; }

    /// <summary>客户端预测使用的武器模板 ID；服务端仍会用自己的实体装备状态结算。</summary>
    public int WeaponTemplateId { get; private set; }

    /// <summary>发起游戏 tick。</summary>
    public int IssuedTick { get; private set; }

    /// <summary>
    /// The constructor stores direction as given and does not normalise it, so callers must pass
    /// the unit vector the property comment expects.
    /// </summary>
    public MeleeAttackCommand(int attackerEntityId, Vector3 attackerPosition, Vector3 direction,
        float slashLength, float slashWidth, float innerOffset, int weaponTemplateId, int issuedTick)
    {
        AttackerEntityId = attackerEntityId;
        AttackerPosition = attackerPosition;
        Direction = direction;
        SlashLength = slashLength;
        SlashWidth = slashWidth;
        InnerOffset = innerOffset;
        WeaponTemplateId = weaponTemplateId;
        IssuedTick = issuedTick;
    }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, AttackerEntityId);
        // The Vector3 values use dedicated WriteVector3 calls, and the size constant counts each
        // as 12 bytes.
        DeterministicSerializer.WriteVector3(buffer, ref offset, AttackerPosition);
        DeterministicSerializer.WriteVector3(buffer, ref offset, Direction);
        DeterministicSerializer.WriteSingle(buffer, ref offset, SlashLength);
        DeterministicSerializer.WriteSingle(buffer, ref offset, SlashWidth);
        DeterministicSerializer.WriteSingle(buffer, ref offset, InnerOffset);
        DeterministicSerializer.WriteInt32(buffer, ref offset, WeaponTemplateId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, IssuedTick);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        AttackerEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        AttackerPosition = DeterministicSerializer.ReadVector3(buffer, ref offset);
        Direction = DeterministicSerializer.ReadVector3(buffer, ref offset);
        SlashLength = DeterministicSerializer.ReadSingle(buffer, ref offset);
        SlashWidth = DeterministicSerializer.ReadSingle(buffer, ref offset);
        InnerOffset = DeterministicSerializer.ReadSingle(buffer, ref offset);
        WeaponTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        IssuedTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// 48 bytes: id 4 + position 12 + direction 12 + three floats 12 + weapon template 4 + tick 4;
    /// adding or reordering fields means recomputing this.
    /// </summary>
    public int GetSerializedSize() => 48;
}
