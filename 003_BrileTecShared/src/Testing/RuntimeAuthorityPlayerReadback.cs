/*
 * Immutable snapshot of one player's state at a tick, nesting an optional bow readback and an
 * optional fence contact.
 */
namespace BrileTec.Shared.Testing;

/// <summary>
/// Record equality compares FirstWatchObjectives by array reference, not by element contents.
/// </summary>
public sealed record RuntimeAuthorityPlayerReadback(
    int Tick,
    int PlayerId,
    int ArenaIndex,
    float X,
    float Z,
    float Radius,
    float GroundHeight,
    float FeetHeight,
    float JumpHeight,
    int JumpTicksRemaining,
    bool Airborne,
    string AttackPhase,
    int PhaseStartTick,
    int AttackSequence,
    string AttackStyle,
    byte SelectedStyleIndex,
    byte AttackModifier,
    bool RangedShot,
    int WindupTicks,
    int StrikeTicks,
    int RecoveryTicks,
    int LastAttackCommandReceivedTick,
    RuntimeAuthorityBowReadback? LastBowFrame,
    RuntimeAuthorityFenceContact? IntroFence,
    int[] FirstWatchObjectives,
    bool FirstWatchCompleted);
