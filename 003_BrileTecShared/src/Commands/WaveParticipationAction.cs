/*
 * Three byte-backed wave participation actions, numbered implicitly 0 to 2.
 */
namespace BrileTec.Shared.Commands;

public enum WaveParticipationAction : byte
{
    Start,
    Join,
    Cancel
}
