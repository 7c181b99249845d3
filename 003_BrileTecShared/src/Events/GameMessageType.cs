/*
 * Byte-sized message categories numbered by declaration order, from Info at 0 to Fail at 14, so
 * inserting a member shifts every later value.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Diplomacy;

namespace BrileTec.Shared.Events
{
    /// <summary>User-facing message categories.</summary>
    public enum GameMessageType : byte
    {
        Info,
        Welcome,
        WaveStarted,
        WaveCompleted,
        Victory,
        Defeat,
        GameReset,
        Warning,
        ConfigGovernance,
        Decision,
        BuildBatchResult,
        Gate,
        Travel,
        Social,
        Fail
    }
}
