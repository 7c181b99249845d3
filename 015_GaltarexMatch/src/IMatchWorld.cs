using BrileTec.Simulation.AI;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// What the match layer (triggers, waves, traps, possession, prizes) needs from the world it runs
/// in. <see cref="SimMatchWorld"/> answers it from the simulation; the match layer never reads the
/// simulation directly. Team 0 is the challengers, team 1 the Master's units.
/// </summary>
public interface IMatchWorld
{
    ArenaGeometry Arena { get; }
    int CurrentTick { get; }
    int TickRate { get; }

    /// <summary>Shows a banner to everyone in the match.</summary>
    void ShowBanner(string text);

    /// <summary>Spawns one creature of the game data's <paramref name="creatureId"/> on a team at (x, z).</summary>
    void SpawnCreature(int creatureId, float x, float z, int teamId, int tick);

    /// <summary>A creature's own live-budget price, for units the scenario does not price.</summary>
    int GetUnitCost(int creatureId);

    int CountLiveChallengers();
    int CountLiveMasterUnits();

    /// <summary>How every challenger seat stands now: the input of the prize split.</summary>
    IReadOnlyList<ChallengerResult> BuildChallengerResults();

    /// <summary>
    /// Damages every live challenger within <paramref name="radius"/> of (x, z) and returns how many
    /// were hit; 0 means nobody stood there and nothing happened.
    /// </summary>
    int StrikeChallengers(float x, float z, float radius, float damage, int tick);

    /// <summary>The team and creature of a live unit, or false when no live unit has that id.</summary>
    bool TryGetLiveUnit(int entityId, out int teamId, out int creatureId);

    /// <summary>Puts a unit under (or, with mode None, out of) a controller's override.</summary>
    void ControlUnit(int entityId, AgentControlOverride control, int tick);
}
