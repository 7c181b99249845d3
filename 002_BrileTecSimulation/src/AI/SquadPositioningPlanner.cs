/*
 * Groups live, spawned actors on every update by owner, squad, arena and battle, and writes a
 * formation plan into each member's Positioning state. An actor with no player squad id falls back
 * to the context's squad registry and is keyed by that squad's negated id; an actor found in
 * neither gets formation None. A group is replanned when any member's recorded count differs from
 * the group size, when a member has never been planned, or on every tenth tick. Groups that
 * receive no members in an update are dropped at its end.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI.Behaviors;

namespace BrileTec.Simulation.AI;

/// <summary>
/// 같은 소유자·소속·아레나·전투를 공유하는 아군의 대형을 짧은 주기로 계획한다.
/// 구성원이 바뀌었거나 10틱마다 다시 계획한다.
/// </summary>
internal sealed class SquadPositioningPlanner
{
    /// <summary>
    /// Groups persist across updates so their member lists can be reused instead of reallocated.
    /// </summary>
    private readonly Dictionary<Key, Group> _groups = [];
    private readonly List<Key> _expired = [];
    /// <summary>
    /// Incremented once per Update; a group whose Stamp differs from it got no members this update.
    /// </summary>
    private int _stamp;

    public void Clear() => _groups.Clear();

    public void Update(IReadOnlyList<AIAgentState> actors, AIBehaviorContext context, int tick)
    {
        _stamp++;
        foreach (var actor in actors)
        {
            if (!actor.IsAlive || !actor.IsSpawned) continue;
            var squadKey = actor.PlayerSquadId;
            var owner = actor.OwnerPlayerId;
            if (squadKey == 0)
            {
                var fallback = context.Squads?.GetSquadOf(actor.EntityId);
                if (fallback is null)
                {
                    actor.Positioning.Formation = SquadFormation.None;
                    continue;
                }
                // Negating keeps registry squads apart from player squad ids in the same key
                // field.
                squadKey = -fallback.Id;
            }

            var key = new Key(owner, squadKey, actor.ArenaIndex, actor.BattleId);
            if (!_groups.TryGetValue(key, out var group)) _groups.Add(key, group = new Group());
            // The first member seen this update clears the previous update's list.
            if (group.Stamp != _stamp) { group.Members.Clear(); group.Stamp = _stamp; }
            group.Members.Add(actor);
        }

        _expired.Clear();
        foreach (var (key, group) in _groups)
        {
            // Removal is deferred to after the loop because the dictionary cannot change while it
            // is being enumerated.
            if (group.Stamp != _stamp) { _expired.Add(key); continue; }
            var changed = false;
            foreach (var actor in group.Members)
                changed |= actor.Positioning.Count != group.Members.Count || actor.Positioning.LastPlanTick < 0;
            if (changed || tick % 10 == 0) Plan(group.Members, context, tick);
        }
        foreach (var key in _expired) _groups.Remove(key);
    }

    private static void Plan(List<AIAgentState> members, AIBehaviorContext context, int tick)
    {
        var sum = Vector2.Zero; var move = Vector2.Zero; var spacing = 0f;
        foreach (var actor in members)
        {
            sum += new Vector2(actor.X, actor.Z);
            move += new Vector2(actor.VelocityX, actor.VelocityZ);
            // Spacing is the widest member's diameter plus a 1.2 gap; radius 0.5 gives 2.2.
            spacing = MathF.Max(spacing, actor.Radius * 2f + 1.2f);
            context.Simulation.GameData.Creatures.TryGetValue(actor.CreatureTemplateId, out var definition);
            actor.Positioning.Role = SquadRoleClassifier.Classify(definition, context.Simulation.GameData.Skills, actor.EquippedWeaponType);
        }
        sum /= members.Count; move /= members.Count;
        // Sorting by role, then formation slot, then entity id fixes the order, so each member's
        // slot index is stable between plans.
        members.Sort((a, b) =>
        {
            var role = a.Positioning.Role.CompareTo(b.Positioning.Role);
            if (role != 0) return role;
            var slot = a.SquadFormationSlot.CompareTo(b.SquadFormationSlot);
            return slot != 0 ? slot : a.EntityId.CompareTo(b.EntityId);
        });
        var first = members[0];
        var heading = move; var headingBlend = false;
        // The first sorted member decides the target: its move or attack-move destination,
        // otherwise the owner's live position in follow mode, otherwise none.
        Vector2? targetCenter = first.TacticalOrder is { Order: { Kind: TacticalOrderKind.Move or TacticalOrderKind.AttackMove } order }
            ? new Vector2(order.DestinationX, order.DestinationZ)
            : first.SquadPositionMode == SquadPositionMode.FollowOwner &&
              context.Simulation.TryGetLiveEntityPosition(first.OwnerPlayerId, out var ownerPosition, first.ArenaIndex)
                ? new Vector2(ownerPosition.X, ownerPosition.Z)
                : null;
        if (targetCenter is { } target)
        {
            var toward = target - sum;
            // A squared length above 4 means the target is more than 2 units from the center.
            headingBlend = toward.LengthSquared() > 4f;
            if (headingBlend) heading = toward;
            if (first.Positioning.MovementAnchorTick >= 0)
            {
                var moved = target - first.Positioning.MovementAnchor;
                // If the target itself moved more than 0.1 since the stored anchor, the heading
                // follows that motion instead.
                if (moved.LengthSquared() > 0.01f) { headingBlend = true; heading = moved; }
            }
        }
        // With no target, the group counts as moving only when its average speed exceeds 0.3.
        var moving = headingBlend || targetCenter is null && move.LengthSquared() > 0.09f;
        var normal = moving && heading.LengthSquared() > 0.09f ? Vector2.Normalize(heading) : first.Positioning.Heading;
        // Adding the previous heading smooths turns; a near-zero sum means a reversal, and the new
        // direction is kept.
        var headingSum = first.Positioning.Heading + normal;
        if (headingSum.LengthSquared() > 0.01f) normal = Vector2.Normalize(headingSum);
        // Columns are the rounded-up square root of the group size; 5 members give 3.
        var columns = Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(members.Count)));
        var right = new Vector2(normal.Y, -normal.X);
        // For 3 columns with spacing 2.2 this is 3.3; it never drops below one spacing.
        var halfWidth = MathF.Max(spacing, columns * spacing * 0.5f);
        var probe = new Vector3(sum.X, first.Position.Y, sum.Y);
        // Either side being blocked at that half width switches to a column.
        var blocked = moving && (!context.IsPositioningPathClear(first, probe, new Vector3(sum.X + right.X * halfWidth, probe.Y, sum.Y + right.Y * halfWidth)) ||
            !context.IsPositioningPathClear(first, probe, new Vector3(sum.X - right.X * halfWidth, probe.Y, sum.Y - right.Y * halfWidth)));
        for (var i = 0; i < members.Count; i++)
        {
            var actor = members[i];
            var positioning = actor.Positioning;
            positioning.MovementAnchorTick = targetCenter is null ? -1 : tick;
            if (targetCenter is { } newAnchor) positioning.MovementAnchor = newAnchor;
            // A block keeps the column for 25 ticks so the formation does not flicker back.
            if (blocked) positioning.NarrowUntilTick = tick + 25;
            positioning.Formation = blocked || tick < positioning.NarrowUntilTick ? SquadFormation.Column
                : moving ? SquadFormation.March : SquadFormation.Surround;
            positioning.Center = sum;
            positioning.Heading = normal;
            positioning.Count = members.Count;
            positioning.Slot = i;
            positioning.LastPlanTick = tick;
        }
    }

    private readonly record struct Key(int Owner, int Group, int Arena, int Battle);
    private sealed class Group { public int Stamp; public readonly List<AIAgentState> Members = []; }
}
