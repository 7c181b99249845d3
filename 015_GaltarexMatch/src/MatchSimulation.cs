using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The match's simulation: the program's own <see cref="HeadlessSimulationCore"/> (the same
/// systems every host builds through <c>SimulationSystemsFactory.Create</c>) under the arena
/// runtime profile, at the match's 50 Hz, with the game data of the simulation's catalog. Every
/// seat, wave and trap of a match lives in this one world; the match layer reaches it
/// through <see cref="SimMatchWorld"/> and through commands, never by editing it mid-tick.
/// </summary>
public sealed class MatchSimulation : IDisposable
{
    /// <summary>The match tick rate: the server's clock and every tick count the clients read.</summary>
    public const int DefaultTickRate = 50;

    private readonly HeadlessSimulationCore _core;
    private readonly string[] _availableClasses;
    private int _lastCommandId;

    /// <param name="seed">The seed every RNG stream of the world is split from.</param>
    /// <param name="enableArmyCombat">
    /// Whether agents of opposed teams fight each other. A match needs it: bot seats and the
    /// Master's units are both agents.
    /// </param>
    public MatchSimulation(ulong seed, bool enableArmyCombat)
    {
        _core = new HeadlessSimulationCore(seed, DefaultTickRate, enableArmyCombat, SimulationRuntimeProfile.Arena);
        _core.SnapshotGenerated += OnSnapshotGenerated;

        var data = _core.Context.GameData;
        _availableClasses = data.Classes.Values.Select(definition => definition.Id).ToArray();
        // A match needs creatures for its units and classes for its seats; the catalog falls back
        // to its built-in tables for any file it did not load.
        ContentLoaded = data.Creatures.Count > 0 && data.Classes.Count > 0;
        ContentMessage = ContentLoaded
            ? $"{data.Creatures.Count} creature(s), {data.Classes.Count} class(es)"
              + (data.TablesUsingDefaults.Count > 0 ? $"; {data.TablesUsingDefaults.Count} table(s) on built-in defaults" : string.Empty)
            : $"the game data holds {data.Creatures.Count} creature(s) and {data.Classes.Count} class(es)";
    }

    /// <summary>
    /// Names this exact simulation build and profile: a client must present the same token to join,
    /// because two builds of the simulation do not produce the same world from the same inputs.
    /// </summary>
    public static string SimCoreToken { get; } =
        $"{typeof(HeadlessSimulationCore).Assembly.ManifestModule.ModuleVersionId:N}-{SimulationRuntimeProfile.Arena.Id}";

    /// <summary>The simulation assembly's version, shown beside the token.</summary>
    public static string SimCoreVersion { get; } =
        $"BrileTec.Simulation {typeof(HeadlessSimulationCore).Assembly.GetName().Version} ({SimulationRuntimeProfile.Arena.Id})";

    public bool ContentLoaded { get; }
    public string ContentMessage { get; }

    /// <summary>Every class a seat may play, in the game data's order.</summary>
    public IReadOnlyList<string> AvailableClasses => _availableClasses;

    public int CurrentTick => _core.CurrentTick;
    public int TickRate => _core.TickRate;

    /// <summary>The most recent combined state hash (0 until the first hash tick).</summary>
    public ulong LastStateHash => _core.LastStateHash;

    /// <summary>The snapshot the last tick published, or null before the first tick.</summary>
    public WorldStateSnapshot? LastSnapshot { get; private set; }

    public event Action<WorldStateSnapshot>? SnapshotGenerated
    {
        add => _core.SnapshotGenerated += value;
        remove => _core.SnapshotGenerated -= value;
    }

    /// <summary>(tick, hash) every hash interval.</summary>
    public event Action<int, ulong>? StateHashGenerated
    {
        add => _core.StateHashGenerated += value;
        remove => _core.StateHashGenerated -= value;
    }

    /// <summary>(targetId, sourceId, amount, wasCritical) for every hit the damage system resolves.</summary>
    public event Action<int, int, float, bool>? DamageDealt
    {
        add => _core.Systems.Damage.DamageDealt += value;
        remove => _core.Systems.Damage.DamageDealt -= value;
    }

    /// <summary>(deadEntityId, killerEntityId) for every player or agent that dies.</summary>
    public event Action<int, int>? EntityDied
    {
        add => _core.Systems.Damage.EntityDied += value;
        remove => _core.Systems.Damage.EntityDied -= value;
    }

    /// <summary>The world's state, for the match layer of this assembly.</summary>
    internal SimulationContext Context => _core.Context;

    public bool TryGetCreature(int creatureId, out CreatureDefinition creature) =>
        _core.Context.GameData.TryGetCreature(creatureId, out creature);

    /// <summary>
    /// What a seat of <paramref name="classId"/> can do: the active skills the class slots on its
    /// action bar (slots 0–3, the ones a cast can name) and the reach of its basic attack.
    /// </summary>
    public bool TryDescribeClassKit(string classId, out ClassKit kit)
    {
        kit = null!;
        var data = _core.Context.GameData;
        if (!data.TryGetClass(classId, out var definition))
        {
            return false;
        }

        var skills = new List<ClassKitSkill>();
        // A class's starting skills keep their list index as their slot (ProgressionSystem), and
        // the wire carries casts for slots 0 to 3 only.
        for (var slot = 0; slot < definition.StartingSkills.Length && slot < ClassKit.CastSlots; slot++)
        {
            if (data.TryGetSkill(definition.StartingSkills[slot], out var skill)
                && !skill.EnemyOnly && skill.Kind == SkillKind.Active)
            {
                skills.Add(new ClassKitSkill(slot, skill.Id, skill.Name, skill.Range,
                    MatchClock.SecondsToTicks(skill.CooldownSeconds, TickRate)));
            }
        }

        kit = new ClassKit(definition.Id, MeleeAttackCommand.SlashLength, skills);
        return true;
    }

    /// <summary>
    /// Keeps the simulation's own waves out of the match: a third faction would break the two-team
    /// rules. The arena profile never runs them; this also stops a started one.
    /// </summary>
    public void SuppressAmbientWaves() => _core.Systems.Wave.IsActive = false;

    public void Step(int ticks) => _core.Step(ticks);

    /// <summary>
    /// Removes every live creature inside <paramref name="arena"/> that belongs to neither match
    /// team (wildlife, another system's spawns) and returns how many went. Runs between ticks.
    /// </summary>
    public int SweepForeignCreatures(ArenaGeometry arena)
    {
        var foreign = new List<int>();
        foreach (var agent in _core.Context.GetAllAgents())
        {
            if (agent.IsSpawned && agent.IsAlive
                && agent.TeamId is not (SimMatchWorld.ChallengerTeam or SimMatchWorld.MasterTeam)
                && arena.Contains(agent.X, agent.Z))
            {
                foreign.Add(agent.EntityId);
            }
        }

        foreach (var entityId in foreign)
        {
            _core.Context.RemoveAgent(entityId);
        }

        return foreign.Count;
    }

    /// <summary>A snapshot of the world now, with the arena layout (a client's baseline).</summary>
    public WorldStateSnapshot BuildSnapshot() => BuildSnapshot(true, false);

    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout, bool includeGridSnapshot) =>
        _core.Systems.Snapshot.BuildSnapshot(includeArenaLayout, includeGridSnapshot);

    /// <summary>Queues a command for the next tick; it is applied in the simulation's command order.</summary>
    public void Enqueue(ICommand command) => _core.EnqueueInput(command);

    /// <summary>The next command id of this match (1, 2, …): the tie-break of the command order.</summary>
    public int NextCommandId() => ++_lastCommandId;

    /// <summary>Shows a message to every player through the simulation's own message channel.</summary>
    internal void Announce(string text, float seconds) =>
        _core.Systems.Wave.SendGameMessage(GameMessageEvent.Info(text, seconds, CurrentTick));

    /// <summary>
    /// The ground rectangle of arena <paramref name="arenaIndex"/>: its centre and the playable half
    /// extents of the generated layout (2 m inside the walls), or <see cref="ArenaGeometry.Default"/>
    /// when the world has no such arena.
    /// </summary>
    internal ArenaGeometry DescribeArena(int arenaIndex)
    {
        var layout = _core.Context.MultiArena;
        if (layout is null || arenaIndex < 0 || arenaIndex >= layout.Arenas.Length || layout.Arenas[arenaIndex] is null)
        {
            return ArenaGeometry.Default with { ArenaIndex = arenaIndex };
        }

        var center = layout.ArenaCenters[arenaIndex];
        var half = MathF.Max(2f, layout.ArenaSizes[arenaIndex] * 0.5f - 2f);
        return new ArenaGeometry(arenaIndex, center.X, center.Z, half, half);
    }

    public void Dispose()
    {
        _core.SnapshotGenerated -= OnSnapshotGenerated;
        _core.Dispose();
    }

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot) => LastSnapshot = snapshot;
}

/// <summary>What one class brings to a seat: its castable skills and the reach of its basic attack.</summary>
public sealed record ClassKit(string ClassId, float AttackRange, IReadOnlyList<ClassKitSkill> Skills)
{
    /// <summary>Casts name action-bar slots 0 to 3.</summary>
    public const int CastSlots = 4;
}

/// <summary>One castable skill of a kit: its action-bar slot, range and cooldown in match ticks.</summary>
public sealed record ClassKitSkill(int Slot, int SkillId, string Name, float Range, int CooldownTicks);
