/*
 * Takes one arena's wave from Idle through its start, the Active phase and Completed, then kills
 * the player and respawns them, all through queued commands. Phase changes take an unknown number
 * of ticks, so each wait steps in chunks up to a cap. The assertion after each loop then shows
 * whether the state was reached within that budget.
 */
using BrileTec.Shared.Wave;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using CombatCore.Damage;

namespace BrileTec.Simulation.Tests;

public class WaveTests
{
    [Fact]
    public void AWaveStartsSpawnsCompletesWhenClearedAndTheDeadRespawn()
    {
        using var core = new HeadlessSimulationCore(21);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "hunter"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        // Clamps a negative arena index to arena 0.
        int arena = Math.Max(0, player.ArenaIndex);
        var wave = core.Systems.Wave;
        Assert.Equal(WaveState.Idle, wave.GetSnapshotForArena(arena).State);

        // Refused: a player who is not in the world cannot vote.
        core.EnqueueInput(new StartWaveCommand(core.CurrentTick + 1, 99));
        // The vote from unknown player 99 is denied with a message, while player 1's vote in the
        // same tick starts wave 1.
        core.EnqueueInput(new StartWaveCommand(core.CurrentTick + 1, 1));
        core.Step(5);
        Assert.Contains("Start wave denied: player is not alive.", messages);
        Assert.Equal(1, wave.GetSnapshotForArena(arena).WaveNumber);
        Assert.NotEqual(WaveState.Idle, wave.GetSnapshotForArena(arena).State);

        // The wave's creatures arrive over the spawning phase.
        for (int i = 0; i < 40 && wave.GetSnapshotForArena(arena).State != WaveState.Active; i++)
            core.Step(25);
        Assert.Equal(WaveState.Active, wave.GetSnapshotForArena(arena).State);
        var enemies = core.Context.GetAllAgents().Where(a => a.IsAlive && wave.IsTrackedWaveEnemy(a.EntityId)).ToList();
        Assert.NotEmpty(enemies);

        // Clearing them completes the wave and pays the killer.
        int moneyBefore = player.Money;
        foreach (var enemy in enemies)
            core.EnqueueInput(new HostDamageCommand(core.CurrentTick + 1, enemy.EntityId, 1, 100_000f, DamageType.True));
        core.Step(3);
        // At most 20 chunks of 5 ticks are allowed for the wave to register as Completed.
        for (int i = 0; i < 20 && wave.GetSnapshotForArena(arena).State != WaveState.Completed; i++)
            core.Step(5);
        Assert.Equal(WaveState.Completed, wave.GetSnapshotForArena(arena).State);
        Assert.Equal(0, wave.GetSnapshotForArena(arena).EnemiesRemaining);
        Assert.True(player.Money > moneyBefore, $"money {moneyBefore} -> {player.Money}");
        Assert.Contains("Wave 1 Cleared!", messages);

        // Death and respawn.
        core.EnqueueInput(new HostDamageCommand(core.CurrentTick + 1, 1, 0, 100_000f, DamageType.True));
        core.Step(2);
        Assert.False(player.IsAlive);
        core.EnqueueInput(new RespawnCommand(core.CurrentTick + 1, 1));
        // Respawn may take time, so up to 40 chunks of 25 ticks are stepped, stopping once the
        // player is alive.
        for (int i = 0; i < 40 && !player.IsAlive; i++)
            core.Step(25);
        Assert.True(player.IsAlive);
        Assert.True(player.Vitals.Health > 0f);
    }
}
