/*
 * Marks what a storm link is attached to: an entity with its last known position, or a fixed
 * point. IsSet is false only while Kind holds its enum default, and only an entity anchor reports
 * HitEnemy.
 */
using System.Numerics;

namespace BrileTec.Simulation.Skills;

internal struct StormLinkAnchor
{
    public StormLinkAnchorKind Kind;
    public int EntityId;
    public Vector2 LastPosition;

    public readonly bool IsSet => Kind != default;
    public readonly bool HitEnemy => Kind == StormLinkAnchorKind.Entity;

    public static StormLinkAnchor FromEntity(int entityId, Vector2 position) => new()
    {
        Kind = StormLinkAnchorKind.Entity,
        EntityId = entityId,
        LastPosition = position
    };

    public static StormLinkAnchor FromPoint(Vector2 position) => new()
    {
        Kind = StormLinkAnchorKind.Point,
        EntityId = 0,
        LastPosition = position
    };
}
