namespace Galtarex.Net;

/// <summary>A seat request, sent once the hello is accepted.</summary>
public sealed class JoinRequest
{
    /// <summary>"master" or "challenger".</summary>
    public string Role { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
    public JoinCompat Compat { get; set; } = new();

    /// <summary>A challenger's pick; null for the Master.</summary>
    public ChallengerLoadout? Loadout { get; set; }

    /// <summary>The accounts user id the player declares (not verified by the match server).</summary>
    public string? GolgufusUserId { get; set; }

    /// <summary>"user", "guest" or "simple".</summary>
    public string? IdentityKind { get; set; }
}

/// <summary>What both ends must agree on for the snapshots to mean the same thing.</summary>
public sealed class JoinCompat
{
    public int WireVersion { get; set; }
    public string SimCoreToken { get; set; } = string.Empty;
}

public sealed class ChallengerLoadout
{
    /// <summary>The class the challenger wants; empty takes the server's first class.</summary>
    public string ClassId { get; set; } = string.Empty;
}

/// <summary>The seat the server granted, with what the client needs to draw and drive it.</summary>
public sealed class JoinAccepted
{
    public int SeatId { get; set; }
    public string Role { get; set; } = string.Empty;
    public int TickRate { get; set; }
    public int SnapshotEveryTicks { get; set; }
    public string ScenarioId { get; set; } = string.Empty;
    public int ScenarioRevision { get; set; }
    public string ScenarioName { get; set; } = string.Empty;
    public int ArenaIndex { get; set; }
    public float ArenaCenterX { get; set; }
    public float ArenaCenterZ { get; set; }
    public float ArenaHalfExtentX { get; set; }
    public float ArenaHalfExtentZ { get; set; }

    /// <summary>The first trap's radius, for the Master's placement ghost; 0 for a challenger.</summary>
    public float TrapGhostRadius { get; set; }

    /// <summary>The Master's creator slots; empty for a challenger.</summary>
    public IReadOnlyList<string> CreatorSlots { get; set; } = [];

    public IReadOnlyList<string> AvailableClasses { get; set; } = [];
    public string ClassId { get; set; } = string.Empty;
    public string? GolgufusUserId { get; set; }
    public string IdentityKind { get; set; } = string.Empty;

    /// <summary>Whether the server checked the declared identity (the match server never does).</summary>
    public bool IdentityVerified { get; set; }
}

/// <summary>Why a join was refused: one issue per failed check. The server hangs up after it.</summary>
public sealed class JoinCompatReport
{
    public IReadOnlyList<JoinIssue> Issues { get; set; } = [];
}

public sealed class JoinIssue
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string FixHint { get; set; } = string.Empty;
}
