/*
 * Value types for a storm-link anchor, which is either locked to an entity id or fixed at a point
 * and remembers its last position, plus a token pairing an instance id with a shot index.
 */
using System.Numerics;

namespace BrileTec.Simulation.Skills;

internal struct StormLinkAnchor
{
    public StormLinkAnchorKind Kind;
    /// <summary>锁定目标，<see cref="StormLinkAnchorKind.Entity"/> 时为实体 id，否则 <c>0</c>。</summary>
    public int EntityId;
    /// <summary>最近一次采用的位置。</summary>
    public Vector2 LastPosition;

    /// <summary>
    /// True for both Entity and Point kinds; only None counts as unset.
    /// </summary>
    public readonly bool IsSet => Kind != StormLinkAnchorKind.None;

    /// <summary>锚点是否锁定在实体上。</summary>
    public readonly bool HitEnemy => Kind == StormLinkAnchorKind.Entity;

    public static StormLinkAnchor FromEntity(int entityId, Vector2 position) =>
        new() { Kind = StormLinkAnchorKind.Entity, EntityId = entityId, LastPosition = position };

    /// <summary>
    /// Point anchors store EntityId 0, keeping the rule that non-entity anchors carry no id.
    /// </summary>
    public static StormLinkAnchor FromPoint(Vector2 position) =>
        new() { Kind = StormLinkAnchorKind.Point, EntityId = 0, LastPosition = position };
}

/// <summary>
/// 风暴之链一次射击的标识，由实例 id 与射击序号组成。
/// </summary>
internal readonly record struct StormLinkArrowToken(int InstanceId, byte ShotIndex);
