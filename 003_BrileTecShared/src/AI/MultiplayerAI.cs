/*
 * Assigns a squad combat role from a creature's skills and its weapon, and declares an immutable
 * record holding one commander's automation state, such as epoch, pause tick, arena and center
 * point.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;
using CombatCore.Attacks;

namespace BrileTec.Shared.AI
{
    public static class SquadRoleClassifier
    {
        public static SquadCombatRole Classify(
            CreatureDefinition? creature,
            IReadOnlyDictionary<int, SkillDefinition> skills,
            WeaponType weapon)
        {
            bool ranged = weapon == WeaponType.Bow;
            if (creature is not null)
            {
                foreach (var slot in creature.Skills)
                {
                    // A skill id missing from the dictionary leaves skill null, so the
                    // null-conditional checks below skip that slot.
                    skills.TryGetValue(slot.SkillId, out var skill);
                    // A healing-area skill returns Support at once, even over a bow or an earlier
                    // ranged skill.
                    if (skill?.EffectType == SkillEffectType.HealingArea)
                        return SquadCombatRole.Support;
                    // For example, range 6 with damage 1 counts as ranged, but range 5.9 does not.
                    if (skill?.Kind == SkillKind.Active && skill.Range >= 6f && skill.Damage > 0f)
                        ranged = true;
                }
            }
            return ranged ? SquadCombatRole.Ranged : SquadCombatRole.Melee;
        }
    }

    public sealed record SquadAutomationView(
        int CommanderId,
        int Epoch,
        bool Automatic,
        int PauseUntilTick,
        int ArenaIndex,
        float CenterX,
        float CenterZ,
        bool CenterPinned,
        bool PlayerOrderPending,
        CommanderActivity Activity = CommanderActivity.Patrol,
        int LastDecisionTick = 0);
}
