/*
 * Holds the per-cast state of a channeled laser. It records when it started and the earliest tick
 * it may end. It also tracks pulse and heartbeat timing, aim and the current beam geometry.
 */
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills;

public sealed class LaserChannelState
{
    public required SkillDefinition Skill { get; init; }
    public ResolvedSkillCastTuning Tuning { get; init; }
    public int CastId { get; init; }
    public int Slot { get; init; }
    public int ArenaIndex { get; init; }
    public int StartTick { get; init; }
    public int MinimumEndTick { get; init; }
    public int EndTick { get; set; } = -1;
    public int LastHeartbeatTick { get; set; }
    public int NextPulseTick { get; set; }
    public bool Released { get; set; }
    /// <summary>
    /// EndTick starts at -1, so the channel counts as active until a non-negative end tick is
    /// assigned.
    /// </summary>
    public bool IsActive => EndTick < 0;
    public Vector2 Aim { get; set; }
    public Vector2 Direction { get; set; }
    public Vector2 Target { get; set; }
    public float Length { get; set; }
    internal bool StructureRejectionReported;

    /// <summary>
    /// Preallocated for three beam path segments.
    /// </summary>
    public List<BeamPathSegmentSnapshot> Path { get; } = new(3);
}
