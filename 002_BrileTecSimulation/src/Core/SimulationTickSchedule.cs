/*
 * Fixes the order of the stages within one authoritative simulation tick and renders that order as
 * text. The order lives in a private array that is exposed as an IReadOnlyList.
 * DescribeAuthoritativeOrder joins the stage names, using FormatStage for each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Simulation.Core;

internal static class SimulationTickSchedule
{
    /// <summary>
    /// Fourteen stages, input first and snapshot last, so the snapshot stage runs after every other
    /// stage in the tick.
    /// </summary>
    private static readonly SimulationTickStage[] AuthoritativeStageOrderBacking =
    [
        SimulationTickStage.Input,
        SimulationTickStage.Attack,
        SimulationTickStage.Skill,
        SimulationTickStage.AI,
        SimulationTickStage.Physics,
        SimulationTickStage.Tower,
        SimulationTickStage.Projectile,
        SimulationTickStage.Respawn,
        SimulationTickStage.Status,
        SimulationTickStage.Resource,
        SimulationTickStage.Damage,
        SimulationTickStage.Wave,
        SimulationTickStage.EventBus,
        SimulationTickStage.Snapshot,
    ];

    public static IReadOnlyList<SimulationTickStage> AuthoritativeStageOrder => AuthoritativeStageOrderBacking;

    public static string DescribeAuthoritativeOrder()
    {
        // Produces text such as "Input -> Attack -> Skill -> AI -> ..." ending in "Snapshot".
        return string.Join(
            " -> ",
            AuthoritativeStageOrderBacking.Select(FormatStage));
    }

    public static string FormatStage(SimulationTickStage stage)
    {
        // AI and EventBus have explicit names; any other value uses its enum name, or ToString
        // when the value has no defined name, such as a cast integer.
        return stage switch
        {
            SimulationTickStage.AI => "AI",
            SimulationTickStage.EventBus => "EventBus",
            _ => Enum.GetName(stage) ?? stage.ToString()
        };
    }
}
