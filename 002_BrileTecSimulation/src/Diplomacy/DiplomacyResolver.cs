using System.Collections.Generic;
using BrileTec.Shared.Diplomacy;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Social;

namespace BrileTec.Simulation.Diplomacy
{
    /// <summary>
    /// THE diplomacy decision — every damage path asks here, and none of its
    /// call sites touch TeamId arithmetic. The general relation lives in the
    /// context's matrix (override-or-block).
    ///
    /// Host-side truth — a hand-edited client can never relabel an enemy to
    /// dodge a bullet. The layers compose: hard friends never harm each other
    /// or each other's minions; wave engagement records decide when present;
    /// allied relations never fight; Monster targets are always fair game;
    /// otherwise the attacker's stance, selection and provocation decide.
    /// </summary>
    public static class DiplomacyResolver
    {
        /// <summary>
        /// Damage-path check: an attacker player against a raw target
        /// (agent or structure). <paramref name="targetEntityId"/> should be
        /// the target's host entity id. <paramref name="forceEngage"/>
        /// lifts the selection / provocation gate for one hit.
        /// </summary>
        public static bool CanPlayerDamage(SimulationContext context, PlayerState attacker,
            int targetEntityId, DiplomacyTeam targetTeam, bool isIndirect = false, bool forceEngage = false)
        {
            return CanPlayerDamageCore(context, attacker, targetEntityId, 0, targetTeam,
                isIndirect, forceEngage);
        }

        internal static bool CanPlayerDamageAgent(SimulationContext context, PlayerState attacker,
            AIAgentState agent, bool isIndirect = false, bool forceEngage = false)
        {
            // Own minions and hard friends' minions are excluded before the wave engagement
            // lookup, so no engagement record can make them targets.
            if (attacker == null || agent == null)
            {
                return false;
            }
            // Your own summons and companions are never your enemies.
            if (IsPlayerMinion(agent) && agent.OwnerPlayerId == attacker.PlayerId)
            {
                return false;
            }
            // A hard friend's minion is never your target.
            PlayerState ownerExclusion;
            if (TryResolveMinionOwner(context, agent, out ownerExclusion)
                && HardFriendRules.ArePlayers(context, attacker.PlayerId, ownerExclusion.PlayerId))
            {
                return false;
            }
            bool mutualFriend;
            if (context.WaveParticipation.TryResolveEngagement(
                context, attacker.PlayerId, agent.EntityId,
                out mutualFriend, DamageSourceKind.Player, DamageSourceKind.Creature))
            {
                return mutualFriend;
            }
            PlayerState owner;
            if (TryResolveMinionOwner(context, agent, out owner))
            {
                // A minion is judged as its owner: the owner's team and id stand in for the
                // target.
                return CanPlayerDamageCore(context, attacker, agent.EntityId, owner.PlayerId,
                    owner.Team, isIndirect, forceEngage);
            }
            return agent.TeamId != attacker.TeamId; // block fallback for wild agents
        }

        /// <summary>
        /// Damage-path check: an agent hitting a player. Wave engagement
        /// records decide when present; player minions follow their owner's
        /// hostility; other agents use the team block.
        /// </summary>
        internal static bool CanAgentDamagePlayer(SimulationContext context, AIAgentState agent, PlayerState target)
        {
            if (agent == null || target == null)
            {
                return false;
            }
            PlayerState owner;
            // Checked before wave engagement, so a hard friend's minion never hurts them.
            if (TryResolveMinionOwner(context, agent, out owner)
                && HardFriendRules.ArePlayers(context, owner.PlayerId, target.PlayerId))
            {
                return false;
            }
            bool mutualFriend;
            if (context.WaveParticipation.TryResolveEngagement(
                context, agent.EntityId, target.PlayerId,
                out mutualFriend, DamageSourceKind.Creature, DamageSourceKind.Player))
            {
                return mutualFriend;
            }
            if (TryResolveMinionOwner(context, agent, out owner))
            {
                return IsMinionTargetHostile(context, owner, target.PlayerId, target.Team);
            }
            return agent.TeamId != target.TeamId;
        }

        /// <summary>
        /// Agent↔agent hostility: agents on different teams, or minions whose
        /// owners are hostile to each other. Minions of hard friends never
        /// oppose each other.
        /// </summary>
        internal static bool AreAgentsOpposed(SimulationContext context, AIAgentState a, AIAgentState b)
        {
            // An agent is never opposed to itself.
            if (a == null || b == null || ReferenceEquals(a, b))
            {
                return false;
            }
            // Minions of a hard-friend pair never strike each other.
            PlayerState ownerA, ownerB;
            if (TryResolveMinionOwner(context, a, out ownerA)
                && TryResolveMinionOwner(context, b, out ownerB)
                && HardFriendRules.ArePlayers(context, ownerA.PlayerId, ownerB.PlayerId))
            {
                return false;
            }
            bool mutualFriend;
            if (context.WaveParticipation.TryResolveEngagement(
                context, a.EntityId, b.EntityId,
                out mutualFriend, DamageSourceKind.Creature, DamageSourceKind.Creature))
            {
                return mutualFriend;
            }
            // Agents on the same team can still be opposed when they are minions of mutually
            // hostile owners.
            return a.TeamId != b.TeamId || AreMinionOwnersHostile(context, a, b);
        }

        /// <summary>
        /// Agent target selection: only opposed agents qualify; companions
        /// never chase Friendly agents, and outside army mode only pairs
        /// involving a player minion count.
        /// </summary>
        internal static bool IsAgentHostileToAgent(SimulationContext context, AIAgentState a,
            AIAgentState b, bool armyMode)
        {
            if (!AreAgentsOpposed(context, a, b))
            {
                return false;
            }
            // Applied only after AreAgentsOpposed, so this rule can only narrow hostility.
            if (a.IsCompanion && b.TeamId == (int)DiplomacyTeam.Neutral)
            {
                return false; // Companions do not chase fellow Friendlies
            }
            // Outside army mode, two agents that are not player minions never target each other,
            // even on opposing teams.
            if (!armyMode && !IsPlayerMinion(a) && !IsPlayerMinion(b))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Damage-path check: an agent against any entity id (player, agent,
        /// or something else such as a structure). Hard-friend owners never
        /// hurt each other; wave engagement records decide when present;
        /// otherwise the player / agent rules apply and unknown ids are fair game.
        /// </summary>
        internal static bool CanAgentDamageEntity(SimulationContext context, AIAgentState agent,
            int targetEntityId)
        {
            // Id 0 and the agent's own id are never damageable.
            if (agent == null || targetEntityId == 0 || targetEntityId == agent.EntityId)
            {
                return false;
            }
            PlayerState selfOwner;
            // Hard-friend exclusions apply only when this agent is itself a player minion.
            if (TryResolveMinionOwner(context, agent, out selfOwner))
            {
                PlayerState playerTarget = context.GetPlayerIfExists(targetEntityId);
                if (playerTarget != null
                    && HardFriendRules.ArePlayers(context, selfOwner.PlayerId, playerTarget.PlayerId))
                {
                    return false;
                }
                // An id that resolves to a player is not also looked up as an agent.
                AIAgentState agentTarget = playerTarget == null
                    ? context.GetAgentIfExists(targetEntityId)
                    : null;
                PlayerState targetOwner;
                if (agentTarget != null
                    && TryResolveMinionOwner(context, agentTarget, out targetOwner)
                    && HardFriendRules.ArePlayers(context, selfOwner.PlayerId, targetOwner.PlayerId))
                {
                    return false;
                }
            }
            bool mutualFriend;
            if (context.WaveParticipation.TryResolveEngagement(
                context, agent.EntityId, targetEntityId,
                out mutualFriend, DamageSourceKind.Unspecified, DamageSourceKind.Unspecified))
            {
                return mutualFriend;
            }
            PlayerState target = context.GetPlayerIfExists(targetEntityId);
            if (target != null)
            {
                return CanAgentDamagePlayer(context, agent, target);
            }
            AIAgentState targetAgent = context.GetAgentIfExists(targetEntityId);
            // Ids that are neither players nor agents, such as structures, are damageable.
            return targetAgent == null || AreAgentsOpposed(context, agent, targetAgent);
        }

        /// <summary>
        /// Target selection gate: the player's own minions are never valid
        /// selection targets; another player's minion is selectable unless its
        /// owner is a hard friend or allied; a wild agent is selectable when
        /// it is on another team.
        /// </summary>
        internal static bool IsSelectableAgentTarget(SimulationContext context, PlayerState player, AIAgentState agent)
        {
            if (player == null || agent == null)
            {
                return false;
            }
            if (IsPlayerMinion(agent) && agent.OwnerPlayerId == player.PlayerId)
            {
                return false;
            }
            PlayerState owner;
            if (TryResolveMinionOwner(context, agent, out owner))
            {
                // Selection ignores wave records and the Monster rule. Only hard friendship or an
                // Allied relation with the owner blocks it.
                return !HardFriendRules.ArePlayers(context, player.PlayerId, owner.PlayerId)
                    && context.Diplomacy.Relate(player.Team, owner.Team) != DiplomacyRelation.Allied;
            }
            return agent.TeamId != player.TeamId;
        }

        internal static bool IsPlayerMinion(AIAgentState agent)
        {
            return agent.IsCompanion || agent.IsSummonedUnit || agent.IsExpeditionHelper;
        }

        internal static bool TryResolveMinionOwner(SimulationContext context, AIAgentState agent, out PlayerState owner)
        {
            owner = null;
            // An OwnerPlayerId of 0 or below means no owner, and an owner that no longer exists
            // also counts as no owner.
            if (agent == null || !IsPlayerMinion(agent) || agent.OwnerPlayerId <= 0)
            {
                return false;
            }
            PlayerState resolved = context.GetPlayerIfExists(agent.OwnerPlayerId);
            if (resolved == null)
            {
                return false;
            }
            owner = resolved;
            return true;
        }

        internal static bool AreMinionOwnersHostile(SimulationContext context, AIAgentState a, AIAgentState b)
        {
            PlayerState ownerA;
            PlayerState ownerB;
            if (!TryResolveMinionOwner(context, a, out ownerA) || !TryResolveMinionOwner(context, b, out ownerB))
            {
                return false;
            }
            // Minions of the same owner never oppose each other.
            if (ownerA.PlayerId == ownerB.PlayerId)
            {
                return false;
            }
            // Owner B's id is passed as the owner entity, so a provocation by B counts against B's
            // minion.
            return IsMinionTargetHostile(context, ownerA, b.EntityId, ownerB.Team, ownerB.PlayerId);
        }

        /// <summary>Damage-path check: a player minion against a generic entity target (a structure, a companion, an ambiguous id).</summary>
        internal static bool IsMinionTargetHostile(SimulationContext context, PlayerState owner,
            int targetEntityId, DiplomacyTeam targetTeam, int ownerEntityId = 0)
        {
            if (owner == null || targetEntityId == owner.PlayerId || ownerEntityId == owner.PlayerId)
            {
                return false;
            }
            // Without an owner id, the target id itself is checked for hard friendship, which
            // covers a target that is a player.
            int bridgedOwnerId = ownerEntityId != 0 ? ownerEntityId : targetEntityId;
            if (HardFriendRules.ArePlayers(context, owner.PlayerId, bridgedOwnerId))
            {
                return false;
            }
            DiplomacyRelation relation = context.Diplomacy.Relate(owner.Team, targetTeam);
            if (relation == DiplomacyRelation.Allied)
            {
                return false; // never include our own side in the rampage
            }
            if (relation == DiplomacyRelation.Hostile)
            {
                return true;
            }
            return WasProvokedBy(context, owner, targetEntityId, ownerEntityId); // neutral ⇒ provocation only
        }

        private static bool CanPlayerDamageCore(SimulationContext context, PlayerState attacker,
            int targetEntityId, int ownerEntityId, DiplomacyTeam targetTeam,
            bool isIndirect, bool forceEngage)
        {
            if (attacker == null)
            {
                return false;
            }
            // The attacker's own id, whether as the target or as the owner of the target, is never
            // damageable.
            if (targetEntityId == attacker.PlayerId || ownerEntityId == attacker.PlayerId)
            {
                return false;
            }
            int bridgedOwnerId = ownerEntityId != 0 ? ownerEntityId : targetEntityId;
            if (HardFriendRules.ArePlayers(context, attacker.PlayerId, bridgedOwnerId))
            {
                return false; // Hard Friend
            }
            // An active god-mode attacker against an active god-mode
            // target bypasses every other gate.
            if (GodModeBypass.IsActive(attacker) && GodModeBypass.IsActive(context.GetPlayerIfExists(ownerEntityId != 0 ? ownerEntityId : targetEntityId)))
            {
                return true;
            }
            DiplomacyRelation relation = context.Diplomacy.Relate(attacker.Team, targetTeam);
            if (relation == DiplomacyRelation.Allied)
            {
                return false; // our own side
            }
            // Allied is checked first, so an Allied relation still protects a Monster target.
            if (targetTeam == DiplomacyTeam.Monster)
            {
                return true; // monsters are always fair game
            }
            // Aggressive stance and forceEngage both skip selection and provocation, but not the
            // hard-friend or Allied gates.
            if (attacker.Stance == EngagementStance.Aggressive)
            {
                return true;
            }
            if (forceEngage)
            {
                return true;
            }
            // Friendly attackers need a selected target, the selected owner of a minion, or a
            // recent provocation.
            if (attacker.Team == DiplomacyTeam.Neutral)
            {
                if (IsSelected(attacker, targetEntityId) || IsSelected(attacker, ownerEntityId))
                {
                    return true; // chosen quarry (or the owner of a chosen minion target)
                }
                return WasProvokedBy(context, attacker, targetEntityId, ownerEntityId);
            }
            // Attackers on other teams may hit directly, but indirect hits need a recent
            // provocation.
            return !isIndirect || WasProvokedBy(context, attacker, targetEntityId, ownerEntityId);
        }

        private static bool IsSelected(PlayerState attacker, int entityId)
        {
            // Id 0 never counts as selected, so a missing owner id cannot match.
            return entityId != 0 && attacker.SelectedTargetId == entityId;
        }

        private static bool WasProvokedBy(SimulationContext context, PlayerState attacker,
            int targetEntityId, int ownerEntityId)
        {
            int now = context.CurrentTick;
            foreach (KeyValuePair<int, int> provoker in attacker.ProvokedBy)
            {
                // ProvokedBy maps an entity id to the tick of its provocation. Entries older than
                // the window are skipped, and exactly the window still counts. Example with window
                // W: a provocation at tick 100 counts through tick 100 + W.
                if (now - provoker.Value > DiplomacyTuning.ProvocationWindowTicks)
                {
                    continue;
                }
                if (provoker.Key == targetEntityId)
                {
                    return true;
                }
                if (ownerEntityId != 0 && provoker.Key == ownerEntityId)
                {
                    return true; // a minion target answers for its owner
                }
            }
            return false;
        }
    }
}
