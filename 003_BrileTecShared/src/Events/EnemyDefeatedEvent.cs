/*
 * An immutable simulation event for one enemy's defeat, carrying the defeated and killing entity
 * ids, the wave number, how many enemies remain, and the tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct EnemyDefeatedEvent(int EnemyEntityId, int KillerEntityId, int WaveNumber, int EnemiesRemaining, int Tick) : ISimulationEvent
{
    public int EnemyEntityId { get; init;} = EnemyEntityId;
    public int KillerEntityId { get; init;} = KillerEntityId;
    public int WaveNumber { get; init;} = WaveNumber;
    public int EnemiesRemaining { get; init;} = EnemiesRemaining;
    public int Tick { get; init;} = Tick;
}
