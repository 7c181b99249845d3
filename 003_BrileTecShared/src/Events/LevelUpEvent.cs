/*
 * Immutable simulation event recording the level a player reached and the tick it happened.
 */
namespace BrileTec.Shared.Events;

public readonly struct LevelUpEvent : ISimulationEvent
{
    public int PlayerId { get; }
    public int NewLevel { get; }
    public int Tick { get; }

    public LevelUpEvent(int playerId, int newLevel, int tick)
    {
        PlayerId = playerId;
        NewLevel = newLevel;
        Tick = tick;
    }
}
