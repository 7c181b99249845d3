/*
 * Immutable snapshots of active meteor rain instances, one entry per instance, plus a list wrapper
 * that turns null into an empty list.
 */
namespace BrileTec.Shared.Networking;

/// <summary>
/// 운석우 인스턴스 하나의 스냅샷: 인스턴스 id, 시전자 id/스킬/rank, impactTick, 낙하 원점·반경, 만료틱.
/// </summary>
public sealed class MeteorRainStateEntrySnapshot
{
    public MeteorRainStateEntrySnapshot(
        int instanceId,
        int casterEntityId,
        int skillId,
        int rank,
        int impactTick,
        float impactX,
        float impactZ,
        float impactRadius,
        int expiryTick)
    {
        InstanceId = instanceId;
        CasterEntityId = casterEntityId;
        SkillId = skillId;
        Rank = rank;
        ImpactTick = impactTick;
        ImpactX = impactX;
        ImpactZ = impactZ;
        ImpactRadius = impactRadius;
        ExpiryTick = expiryTick;
    }

    public int InstanceId { get; }

    public int CasterEntityId { get; }

    public int SkillId { get; }

    public int Rank { get; }

    public int ImpactTick { get; }

    public float ImpactX { get; }

    public float ImpactZ { get; }

    public float ImpactRadius { get; }

    public int ExpiryTick { get; }
}

/// <summary>
/// 운석우 인스턴스 스냅샷 목록. null 입력은 빈 목록으로 취급한다.
/// </summary>
public sealed class MeteorRainStateSnapshot
{
    /// <summary>
    /// Shared empty instance, so callers need not allocate one when there are no instances.
    /// </summary>
    public static readonly MeteorRainStateSnapshot Empty = new(Array.Empty<MeteorRainStateEntrySnapshot>());

    public MeteorRainStateSnapshot(IReadOnlyList<MeteorRainStateEntrySnapshot>? states)
    {
        // ToArray copies the caller's list, so later changes to that list do not affect the
        // snapshot, though the entry objects themselves are shared.
        States = states is null
            ? Array.Empty<MeteorRainStateEntrySnapshot>()
            : states.ToArray();
    }

    public IReadOnlyList<MeteorRainStateEntrySnapshot> States { get; }
}
