using System;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Server-authoritative request to spawn a creature from the content catalog.
/// </summary>
public sealed class SpawnCreatureCommand : IOrderedCommand
{
    public int Tick { get; }

    /// <summary>0-based arena index (0–8).</summary>
    public int ArenaIndex { get; }

    /// <summary><see cref="Shared.GameData.CreatureDefinition.Id"/> from the creature catalog.</summary>
    public int CreatureTemplateId { get; }

    /// <summary>AI team id (same as TeamsCsvLoader / wave spawns, e.g. 100, 299).</summary>
    public int TeamId { get; }

    /// <summary>World X coordinate for spawn position.</summary>
    public float X { get; }

    /// <summary>World Z coordinate for spawn position.</summary>
    public float Z { get; }

    /// <summary>Explicit level. If 0, uses the creature catalog level.</summary>
    public int Level { get; }

    /// <summary>
    /// Command-intake sequence number for deterministic ordering.
    /// Zero means uninitialized (pre-sorted path).
    /// </summary>
    public int CommandId { get; }

    /// <summary>
    /// Ordering key for spawns is the team rather than a player, since spawns are not issued by a
    /// player entity.
    /// </summary>
    public int SourceEntityId => TeamId;

    public SpawnCreatureCommand(
        int tick,
        int arenaIndex,
        int creatureTemplateId,
        int teamId,
        float x,
        float z,
        int level = 0,
        int commandId = 0)
    {
        Tick = tick;
        ArenaIndex = arenaIndex;
        CreatureTemplateId = creatureTemplateId;
        TeamId = teamId;
        X = x;
        Z = z;
        Level = level;
        CommandId = commandId;
    }
}

internal sealed class SpawnCreatureCommandHandler : ISimulationCommandHandler<SpawnCreatureCommand>
{
    public void Apply(SpawnCreatureCommand command, SimulationCommandContext context)
    {
        AuthoredCreatureSpawner.Spawn(command, context.Context);
    }
}

/// <summary>
/// Bridges a <see cref="CreatureDefinition"/> (from the catalog) to
/// <see cref="Core.SimulationContext.CreateAgent"/>.
/// </summary>
public static class AuthoredCreatureSpawner
{
    /// <summary>
    /// Returns the created agent, or null when the template is unknown or agent creation fails;
    /// both drops are only logged, not reported to any player.
    /// </summary>
    public static AIAgentState? Spawn(SpawnCreatureCommand command, Core.SimulationContext simulation)
    {
        // ── 1. resolve the creature definition ────────────────────────────
        if (!simulation.GameData.TryGetCreature(command.CreatureTemplateId, out var creature))
        {
            SimLogger.Warn(
                $"SpawnCreatureCommand dropped: creature template {command.CreatureTemplateId} not in catalog (tick {command.Tick}).");
            return null;
        }

        // ── 2. resolve & validate arena / position ───────────────────────
        int arenaIndex = simulation.MultiArena != null
            ? Math.Clamp(command.ArenaIndex, 0, 8)
            : 0;

        var position = new System.Numerics.Vector3(command.X, 0f, command.Z);
        // In multi-arena mode the grid comes from the arena index, otherwise it is looked up from
        // the spawn position itself.
        var grid = simulation.MultiArena != null
            ? simulation.GetGridForArena(arenaIndex)
            : simulation.GetGridForPosition(position.X, position.Z);

        // An unwalkable spawn point is moved to the nearest valid cell within a search of 30; if
        // none is found the original position is kept.
        if (grid != null && !grid.IsWalkable(position.X, position.Z))
        {
            if (grid.FindNearestValidCell(position.X, position.Z, 30) is var nearest && nearest.HasValue)
                position = new System.Numerics.Vector3(nearest.Value.Item1, 0f, nearest.Value.Item2);
        }

        // ── 3. build the AI component from catalog fields ─────────────────
        // All combat stats come from the authored asset — no hardcoded enemy presets.
        var ai = AIAgentComponent.CreateWaveEnemy(
            attackRange: System.MathF.Max(0.25f, creature.AttackRange),
            attackDamage: creature.AttackDamage,
            moveSpeed: creature.MoveSpeed);

        ai.TeamId = command.TeamId;

        // Explicit level in command? Use that. Otherwise fall back to catalog.
        int level = command.Level > 0
            ? command.Level
            : System.Math.Max(1, creature.Level);

        // ── 4. create the agent ───────────────────────────────────────────
        var agent = simulation.CreateAgent(
            position,
            ai,
            creature.Name,
            arenaIndex: arenaIndex,
            creatureTemplateId: creature.Id,
            level: level,
            initialHealth: creature.MaxHealth);

        if (agent == null)
        {
            SimLogger.Warn(
                $"SpawnCreatureCommand dropped: CreateAgent returned null for template {creature.Id} at ({position.X:F1},{position.Z:F1}).");
            return null;
        }

        // ── 5. patch derived values CreateAgent sets with defaults ────────
        // Apply the behaviour profile from the authored catalog fields (Class, Ai)
        // after CreateAgent has set up identity, health, and position.
        CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai);

        // Weapon class comes from the authored catalog, never from Name.
        agent.EquippedWeaponType = creature.WeaponType;
        // Bodies use the shared creature collision profile scaled by RadiusFactor.
        agent.Radius = Shared.Physics.AgentArchetypes.ResolveCollisionRadius(
            0) * creature.CollisionRadiusFactor;
        // A non-positive catalog hit height falls back to 2.7.
        agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
        return agent;
    }
}
