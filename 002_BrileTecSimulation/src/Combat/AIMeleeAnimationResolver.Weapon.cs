using BrileTec.Shared.Items;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

internal static partial class AIMeleeAnimationResolver
{
    /// <summary>
    /// The weapon an agent swings: the type stamped on it at spawn when there is one, else the
    /// type of its weapon template in the item database. False when neither names a weapon.
    /// </summary>
    private static bool TryResolveWeaponType(AIAgentState agent, SimulationContext simulation, out WeaponType weaponType)
    {
        weaponType = agent.EquippedWeaponType;
        if (weaponType != WeaponType.None)
            return true;
        if (agent.Agent.WeaponTemplateId != 0
            && ItemTemplateDatabase.Shared.TryGet(agent.Agent.WeaponTemplateId, out var template)
            && template.WeaponType != WeaponType.None)
        {
            weaponType = template.WeaponType;
            return true;
        }
        weaponType = WeaponType.None;
        return false;
    }
}
