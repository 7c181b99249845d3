using BrileTec.Shared.Diplomacy;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Diplomacy;

/// <summary>
/// Decides whether one entity may damage or target another. The decision rests on the diplomatic
/// relation between teams, the attacker's stance, its selected target and recent provocations.
/// Player minions (companions, summoned units and expedition helpers) are judged through their
/// owning player.
/// </summary>
public static class DiplomacyResolver
{
    /// <summary>
    /// Whether a player may damage a target entity of the given team that has no owning player.
    /// </summary>
    public static bool CanPlayerDamage(SimulationContext context, PlayerState? attacker, int targetEntityId, DiplomacyTeam targetTeam, bool isIndirect, bool forceEngage = false)
    {
        // An owner id of 0 means no owner, and it never matches a selection or a provocation.
        return CanPlayerDamageCore(context, attacker, targetEntityId, 0, targetTeam, isIndirect, forceEngage);
    }

    /// <summary>
    /// Whether a player may damage an agent. A player's own minions are never valid targets, another
    /// player's minion is judged through its owner, and any other agent by team id alone.
    /// </summary>
    internal static bool CanPlayerDamageAgent(SimulationContext context, PlayerState? attacker, AIAgentState? agent, bool isIndirect, bool forceEngage = false)
    {
        if (attacker is null || agent is null)
        {
            return false;
        }

        // Checked before the owner lookup, so an own minion stays protected even when its owner
        // cannot be resolved.
        if (IsPlayerMinion(agent) && agent.OwnerPlayerId == attacker.PlayerId)
        {
            return false;
        }

        if (TryResolveMinionOwner(context, agent, out var ownerPlayer))
        {
            return CanPlayerDamageCore(context, attacker, agent.EntityId, ownerPlayer.PlayerId, ownerPlayer.Team, isIndirect, forceEngage);
        }

        // Reached for non-minions and for minions whose owner is unset or not present. isIndirect
        // and forceEngage play no part here.
        return agent.TeamId != attacker.TeamId;
    }

    /// <summary>
    /// Whether an agent may damage a player. A minion goes by its owner's relation to the player and
    /// the owner's provocations; any other agent by team id.
    /// </summary>
    internal static bool CanAgentDamagePlayer(SimulationContext context, AIAgentState? agent, PlayerState? target)
    {
        if (agent is null || target is null)
        {
            return false;
        }

        if (TryResolveMinionOwner(context, agent, out var ownerPlayer))
        {
            // The player id is passed as the target entity id. An owner is never hostile to
            // itself, so a minion never damages its owner.
            return IsMinionTargetHostile(context, ownerPlayer, target.PlayerId, target.Team);
        }

        return agent.TeamId != target.TeamId;
    }

    /// <summary>
    /// Two distinct agents are opposed when their team ids differ or their minion owners are hostile.
    /// </summary>
    internal static bool AreAgentsOpposed(SimulationContext context, AIAgentState? a, AIAgentState? b)
    {
        if (a is null || b is null || ReferenceEquals(a, b))
        {
            return false;
        }

        // Agents with the same team id can still be opposed when both are minions of different,
        // mutually hostile owners.
        return a.TeamId != b.TeamId || AreMinionOwnersHostile(context, a, b);
    }

    /// <summary>
    /// Agent-versus-agent hostility. In army mode every opposed pair is hostile; otherwise at least one
    /// side must be a player minion. A companion never treats an agent of team 0 as hostile.
    /// </summary>
    internal static bool IsAgentHostileToAgent(SimulationContext context, AIAgentState? a, AIAgentState? b, bool armyMode)
    {
        if (!AreAgentsOpposed(context, a, b))
        {
            return false;
        }

        // The non-null assertions hold because AreAgentsOpposed returned true. Only a is checked
        // for being a companion, so swapping the arguments can change the result.
        if (a!.IsCompanion && b!.TeamId == 0)
        {
            return false;
        }

        if (!armyMode && !IsPlayerMinion(a) && !IsPlayerMinion(b))
        {
            return false;
        }

        return true;
    }

    internal static bool CanAgentDamageEntity(SimulationContext context, AIAgentState? agent, int targetEntityId)
    {
        if (agent is null || targetEntityId == 0 || targetEntityId == agent.EntityId)
        {
            return false;
        }

        // Players are looked up first, so an id held by both a player and an agent is judged as a
        // player.
        var player = context.GetPlayerIfExists(targetEntityId);
        if (player is not null)
        {
            return CanAgentDamagePlayer(context, agent, player);
        }

        var other = context.GetAgentIfExists(targetEntityId);
        // An id that names neither a player nor an agent is treated as damageable.
        return other is null || AreAgentsOpposed(context, agent, other);
    }

    /// <summary>
    /// Whether a player may select this agent as a target. A player's own minions are never
    /// selectable; another player's minion is selectable unless its owner's team shares a coalition
    /// with the player's team.
    /// </summary>
    internal static bool IsSelectableAgentTarget(SimulationContext context, PlayerState? player, AIAgentState? agent)
    {
        if (player is null || agent is null)
        {
            return false;
        }

        if (IsPlayerMinion(agent) && agent.OwnerPlayerId == player.PlayerId)
        {
            return false;
        }

        if (TryResolveMinionOwner(context, agent, out var ownerPlayer))
        {
            // Only Coalition blocks selection. Any other relation allows it with no provocation
            // check.
            return context.Diplomacy.Relate(player.Team, ownerPlayer.Team) != DiplomacyRelation.Coalition;
        }

        return agent.TeamId != player.TeamId;
    }

    internal static bool IsPlayerMinion(AIAgentState agent)
    {
        return agent.IsCompanion || agent.IsSummonedUnit || agent.IsExpeditionHelper;
    }

    internal static bool TryResolveMinionOwner(SimulationContext context, AIAgentState? agent, out PlayerState owner)
    {
        owner = null!;
        // An OwnerPlayerId of 0 or below means unowned. On false the out value is null.
        if (agent is null || !IsPlayerMinion(agent) || agent.OwnerPlayerId <= 0)
        {
            return false;
        }

        var player = context.GetPlayerIfExists(agent.OwnerPlayerId);
        if (player is null)
        {
            return false;
        }

        owner = player;
        return true;
    }

    internal static bool AreMinionOwnersHostile(SimulationContext context, AIAgentState? a, AIAgentState? b)
    {
        if (!TryResolveMinionOwner(context, a, out var ownerA) ||
            !TryResolveMinionOwner(context, b, out var ownerB))
        {
            return false;
        }

        if (ownerA.PlayerId == ownerB.PlayerId)
        {
            return false;
        }

        // Passing B's owner id lets provocations by that owner count, not only provocations by
        // minion B itself.
        return IsMinionTargetHostile(context, ownerA, b!.EntityId, ownerB.Team, ownerB.PlayerId);
    }

    internal static bool IsMinionTargetHostile(SimulationContext context, PlayerState? owner, int targetEntityId, DiplomacyTeam targetTeam, int ownerEntityId = 0)
    {
        if (owner is null || targetEntityId == owner.PlayerId || ownerEntityId == owner.PlayerId)
        {
            return false;
        }

        var relation = context.Diplomacy.Relate(owner.Team, targetTeam);
        if (relation == DiplomacyRelation.Coalition)
        {
            return false;
        }

        if (relation == DiplomacyRelation.War)
        {
            return true;
        }

        // Otherwise only a recent provocation makes the target hostile.
        return WasProvokedBy(context, owner, targetEntityId, ownerEntityId, targetTeam);
    }

    private static bool CanPlayerDamageCore(SimulationContext context, PlayerState? attacker, int targetEntityId, int ownerEntityId, DiplomacyTeam targetTeam, bool isIndirect, bool forceEngage)
    {
        if (attacker is null)
        {
            return false;
        }

        if (targetEntityId == attacker.PlayerId || ownerEntityId == attacker.PlayerId)
        {
            return false;
        }

        // God mode bypasses the rules only when the target's owner is also a player in god mode,
        // or the target itself when there is no owner. Otherwise the normal checks below apply.
        if (GodModeBypass.IsActive(attacker))
        {
            var godOwner = context.GetPlayerIfExists(ownerEntityId != 0 ? ownerEntityId : targetEntityId);
            if (GodModeBypass.IsActive(godOwner))
            {
                return true;
            }
        }

        // Order matters: Coalition blocks even an offensive stance or a forced engagement, and War
        // allows even an indirect hit without provocation.
        var relation = context.Diplomacy.Relate(attacker.Team, targetTeam);
        if (relation == DiplomacyRelation.Coalition)
        {
            return false;
        }

        if (relation == DiplomacyRelation.War)
        {
            return true;
        }

        if (targetTeam == DiplomacyTeam.None)
        {
            return true;
        }

        if (attacker.Stance == EngagementStance.Offensive)
        {
            return true;
        }

        if (forceEngage)
        {
            return true;
        }

        // Player-team attackers ignore isIndirect. They need the target or its owner to be
        // selected, or a recent provocation.
        if (attacker.Team == DiplomacyTeam.Player)
        {
            if (IsSelected(attacker, targetEntityId) || IsSelected(attacker, ownerEntityId))
            {
                return true;
            }

            return WasProvokedBy(context, attacker, targetEntityId, ownerEntityId, targetTeam);
        }

        // Attackers on other teams may always hit directly; only indirect damage needs a
        // provocation.
        if (!isIndirect)
        {
            return true;
        }

        return WasProvokedBy(context, attacker, targetEntityId, ownerEntityId, targetTeam);
    }

    private static bool IsSelected(PlayerState attacker, int entityId)
    {
        // 0 means no entity, so it never counts as selected even when SelectedTargetId is 0.
        return entityId != 0 && attacker.SelectedTargetId == entityId;
    }

    private static bool WasProvokedBy(SimulationContext context, PlayerState attacker, int targetEntityId, int ownerEntityId, DiplomacyTeam targetTeam)
    {
        var now = context.CurrentTick;
        // For a teamed target, a recent provocation by any player whose team shares a coalition with
        // the target's team counts as well.
        bool teamedTarget = DiplomacyRelations.IsTeamed(targetTeam);

        foreach (var (provokerId, tick) in attacker.ProvokedBy)
        {
            // The window is inclusive. With now at 1000 and a window of 400, a provocation at tick
            // 600 still counts and one at 599 does not. Entries stamped later than now always
            // count.
            if (now - tick > DiplomacyTuning.ProvocationWindowTicks)
            {
                continue;
            }

            if (provokerId == targetEntityId)
            {
                return true;
            }

            if (ownerEntityId != 0 && provokerId == ownerEntityId)
            {
                return true;
            }

            if (teamedTarget)
            {
                var provoker = context.GetPlayerIfExists(provokerId);
                if (provoker is not null && DiplomacyRelations.ShareCoalition(provoker.Team, targetTeam))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
