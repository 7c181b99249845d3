/*
 * Defines a fixed catalog of free-roaming NPCs: a public team id, a list of allowed arena ids, and
 * ten personas built from shared private unit and archetype constants.
 */
using CombatCore;
using BrileTec.Simulation;
using BrileTec.Simulation.Systems;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Systems
{
    /// <summary>Server-owned free-roaming NPC registry.</summary>
    public static class FreeRoamerCatalog
    {
        /// <summary>
        /// This is public, unlike the unit and archetype constants below, which only the persona
        /// table uses.
        /// </summary>
        public const int RoamerTeamId = 5;
        /// <summary>
        /// The three unit ids 50, 51 and 52 are consecutive, and every one is used: swordsman five
        /// times, pikeman four, archer once.
        /// </summary>
        private const int WanderingSwordsman = 50;
        private const int WanderingPikeman = 51;
        private const int WanderingArcher = 52;
        /// <summary>
        /// Every persona takes this same archetype value.
        /// </summary>
        private const byte StandardArchetype = 0;
        /// <summary>
        /// The ids are in written order, not sorted, so code must not assume they ascend.
        /// </summary>
        public static readonly int[] AllowedArenas = new[] { 1, 6, 7, 3 };

        /// <summary>
        /// Persona ids run 1 to 10 without gaps, so each id equals its array index plus one; the
        /// third argument is only ever 0, 1 or 2.
        /// </summary>
        public static readonly FreeRoamerPersona[] Personas = new[]
        {
            new FreeRoamerPersona(1, "Vael the Restless", 1, WanderingSwordsman, StandardArchetype),
            new FreeRoamerPersona(2, "Orin Halfboot", 1, WanderingSwordsman, StandardArchetype),
            new FreeRoamerPersona(3, "Skarn", 1, WanderingPikeman, StandardArchetype),
            new FreeRoamerPersona(4, "Edda Wayfarer", 2, WanderingSwordsman, StandardArchetype),
            new FreeRoamerPersona(5, "Brann Wayfarer", 2, WanderingPikeman, StandardArchetype),
            new FreeRoamerPersona(6, "Marrow", 0, WanderingSwordsman, StandardArchetype),
            new FreeRoamerPersona(7, "Iska of the Road", 0, WanderingPikeman, StandardArchetype),
            new FreeRoamerPersona(8, "Dustwalker Rhen", 0, WanderingSwordsman, StandardArchetype),
            new FreeRoamerPersona(9, "Fenn Longshot", 0, WanderingArcher, StandardArchetype),
            new FreeRoamerPersona(10, "Old Cobb", 0, WanderingPikeman, StandardArchetype),
        };
    }
}
