/*
 * Immutable snapshot data for world drops: a presentation record that decides which players may
 * collect a drop and when, and a value record describing one gold drop with optional impact
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CombatCore.Damage;
using BrileTec.Shared.Items;
namespace BrileTec.Simulation.Snapshot;

public sealed class DropPresentationSnapshot
{
    /// <summary>
    /// Eligible ids are filtered to positive values, deduplicated and sorted; e.g. 5, 0, 3, 5, -1
    /// becomes 3, 5.
    /// </summary>
    public DropPresentationSnapshot(WorldDropPresentation style, int sourceEntityId, float originX, float originY, float originZ, int collectibleAfterTick, int expireTick, IEnumerable<int> eligiblePlayerIds) { Style = style; SourceEntityId = sourceEntityId; OriginX = originX; OriginY = originY; OriginZ = originZ; CollectibleAfterTick = collectibleAfterTick; ExpireTick = expireTick; EligiblePlayerIds = Array.AsReadOnly(eligiblePlayerIds.Where(id => id > 0).Distinct().Order().ToArray()); }
    public WorldDropPresentation Style { get; } public int SourceEntityId { get; } public float OriginX { get; } public float OriginY { get; } public float OriginZ { get; } public int CollectibleAfterTick { get; } public int ExpireTick { get; } public IReadOnlyList<int> EligiblePlayerIds { get; }
    public bool IsEligible(int playerId) => EligiblePlayerIds.Contains(playerId);
    /// <summary>
    /// The window is half-open: with CollectibleAfterTick 100 and ExpireTick 160, ticks 100 through
    /// 159 allow collection and 160 does not.
    /// </summary>
    public bool CanCollect(int playerId, int tick) => tick >= CollectibleAfterTick && tick < ExpireTick && IsEligible(playerId);
}

public readonly record struct GoldDropSnapshot(
    int GoldDropId,
    Vector3 Position,
    int Amount,
    int SpawnTick,
    int OwnerPlayerId,
    int ProtectedUntilTick,
    DamageImpactProfile ImpactProfile = default,
    float ImpactDirectionX = 0f,
    float ImpactDirectionZ = 0f,
    bool SourceIsHumanoid = true,
    byte GoldPurseTier = 0);
