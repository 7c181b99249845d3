namespace Galtarex.Net;

/// <summary>What an envelope carries. JSON bodies are marked; the rest are binary
/// (<see cref="WirePayloads"/>, or the snapshot serializer for the two snapshots).</summary>
public enum WireOpcode : byte
{
    // Handshake, after the hello frames.
    /// <summary>Client → server, JSON <see cref="Galtarex.Net.JoinRequest"/>.</summary>
    JoinRequest = 1,
    /// <summary>Server → client, JSON <see cref="Galtarex.Net.JoinAccepted"/>.</summary>
    JoinAccepted = 2,
    /// <summary>Server → client, JSON <see cref="Galtarex.Net.JoinCompatReport"/>; the server then hangs up.</summary>
    JoinCompatReport = 3,

    // Server → client during the match.
    /// <summary>The full world snapshot sent right after the join.</summary>
    SnapshotBaseline = 10,
    /// <summary>The world snapshot sent every snapshot interval.</summary>
    SnapshotDelta = 11,
    /// <summary>JSON <see cref="Galtarex.Net.HudState"/>.</summary>
    HudState = 12,
    /// <summary>JSON <see cref="Galtarex.Net.ServerNotice"/>.</summary>
    ServerNotice = 13,
    /// <summary>JSON <see cref="Galtarex.Net.VerbRejected"/>.</summary>
    VerbRejected = 14,
    /// <summary>JSON <see cref="Galtarex.Net.MatchEnded"/>.</summary>
    MatchEnded = 15,
    /// <summary>The answer to <see cref="Ping"/>, with its nonce.</summary>
    Pong = 16,

    // Client → server.
    /// <summary>An 8-byte nonce; keeps the seat from being dropped for silence.</summary>
    Ping = 20,
    /// <summary>The Master asks the lobby to start; empty body.</summary>
    StartMatch = 21,
    /// <summary>Master: fire a creator slot at an aim point.</summary>
    FireTrigger = 22,
    /// <summary>Master: take over a creature by entity id.</summary>
    PossessCreature = 23,
    /// <summary>Master: give the possessed creature back; empty body.</summary>
    ReleaseCreature = 24,
    /// <summary>Master: the possessed creature's heading and gait.</summary>
    MasterSteer = 25,
    /// <summary>Master: the possessed creature attacks an entity id.</summary>
    MasterBasicAttack = 26,
    /// <summary>Challenger: movement, flags and aim.</summary>
    ChallengerInput = 27,
    /// <summary>Challenger: cast a hotbar skill at an aim point.</summary>
    CastSkill = 28,

    /// <summary>Match server → room directory, JSON <see cref="Galtarex.Net.RoomDirectoryRequest"/>.</summary>
    RoomDirectory = 30,
}
