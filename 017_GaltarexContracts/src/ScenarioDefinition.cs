namespace Galtarex.Contracts;

/// <summary>
/// One authored match: who plays, on which arena, the units and traps the scenario may use, the
/// waves it sends, the triggers that answer match events, the Master's budgets and the prize
/// policy. Read from a scenario file by <see cref="ScenarioLoader"/>.
/// </summary>
public sealed record ScenarioDefinition
{
    public string Id { get; init; } = string.Empty;
    public int Revision { get; init; }
    public string Name { get; init; } = string.Empty;
    public ScenarioChallengers Challengers { get; init; } = new();
    public ScenarioArena Arena { get; init; } = new();
    public IReadOnlyList<ScenarioUnit> Units { get; init; } = [];
    public IReadOnlyList<ScenarioTrap> Traps { get; init; } = [];
    public IReadOnlyList<ScenarioWave> Waves { get; init; } = [];
    public IReadOnlyList<ScenarioTrigger> Triggers { get; init; } = [];
    public ScenarioBudgets Budgets { get; init; } = new();
    public ScenarioPrizePolicy PrizePolicy { get; init; } = new();

    /// <summary>The unit authored under <paramref name="key"/> (ordinal), or null.</summary>
    public ScenarioUnit? FindUnit(string key) =>
        Units.FirstOrDefault(unit => string.Equals(unit.Key, key, StringComparison.Ordinal));

    /// <summary>The trap authored as <paramref name="kind"/> (ordinal), or null.</summary>
    public ScenarioTrap? FindTrap(string kind) =>
        Traps.FirstOrDefault(trap => string.Equals(trap.Kind, kind, StringComparison.Ordinal));
}

/// <summary>The challenger side: how many seats, and what fills the ones no human takes.</summary>
public sealed record ScenarioChallengers
{
    public int Slots { get; init; } = 1;
    public bool FillWithBots { get; init; }

    /// <summary>The creature a plain bot seat plays (when bot pilots are off).</summary>
    public int BotCreatureId { get; init; }

    public ScenarioBotPilots BotPilots { get; init; } = new();
}

/// <summary>Bot pilots: the class and difficulty each bot seat plays.</summary>
public sealed record ScenarioBotPilots
{
    public bool Enabled { get; init; }
    public ScenarioBotPilotSeat Defaults { get; init; } = new();

    /// <summary>Per-seat choices by challenger ordinal; a missing or null entry takes <see cref="Defaults"/>.</summary>
    public IReadOnlyList<ScenarioBotPilotSeat?> Seats { get; init; } = [];

    public ScenarioBotPilotSeat SeatFor(int ordinal) =>
        ordinal >= 0 && ordinal < Seats.Count && Seats[ordinal] is { } seat ? seat : Defaults;
}

/// <summary>One bot seat's class (empty: the next available class) and difficulty name.</summary>
public sealed record ScenarioBotPilotSeat
{
    public string ClassId { get; init; } = string.Empty;
    public string Difficulty { get; init; } = "normal";
}

/// <summary>Which arena the match is played on and the seed its RNG streams are split from.</summary>
public sealed record ScenarioArena
{
    public int ArenaIndex { get; init; }
    public ulong RngSeed { get; init; }
}

/// <summary>A unit the scenario may spawn: a key, the game-data creature it is, and its price.</summary>
public sealed record ScenarioUnit
{
    public string Key { get; init; } = string.Empty;
    public int CreatureId { get; init; }

    /// <summary>Live-budget points per unit; 0 takes the creature's own cost.</summary>
    public int Cost { get; init; }
}

/// <summary>A trap the scenario may drop.</summary>
public sealed record ScenarioTrap
{
    public string Kind { get; init; } = string.Empty;
    public float RadiusMeters { get; init; }
    public float Damage { get; init; }

    /// <summary>Seconds from the drop until the trap is armed.</summary>
    public float ArmSeconds { get; init; }

    /// <summary>Seconds from the drop until an undetonated trap expires.</summary>
    public float LifetimeSeconds { get; init; }

    /// <summary>Whether the challengers see the trap before it goes off.</summary>
    public bool Telegraph { get; init; }
}

/// <summary>One authored wave: what it spawns where, its boss, and the pause after it is cleared.</summary>
public sealed record ScenarioWave
{
    /// <summary>Zero-based; wave 0 is shown as "Wave 1".</summary>
    public int Index { get; init; }

    public IReadOnlyList<ScenarioSpawn> Spawns { get; init; } = [];

    /// <summary>The unit key of the wave's boss, spawned at the centre; null for none.</summary>
    public string? BossUnit { get; init; }

    public float BreatherSeconds { get; init; }
}

/// <summary>A group of one unit: how many, and the placement expression they spawn at.</summary>
public sealed record ScenarioSpawn
{
    public string Unit { get; init; } = string.Empty;
    public int Count { get; init; } = 1;
    public string At { get; init; } = "region:center";
}

/// <summary>A trigger: the match event it answers (<see cref="On"/>) and the actions it takes.</summary>
public sealed record ScenarioTrigger
{
    public string On { get; init; } = string.Empty;
    public IReadOnlyList<ScenarioAction> Do { get; init; } = [];
}

/// <summary>One action of a trigger: a banner, a spawn or a trap drop.</summary>
public sealed record ScenarioAction
{
    public string? Banner { get; init; }
    public ScenarioSpawn? Spawn { get; init; }
    public ScenarioTrapDrop? Trap { get; init; }
}

/// <summary>A trap drop: the trap kind and the placement expression.</summary>
public sealed record ScenarioTrapDrop
{
    public string Kind { get; init; } = string.Empty;
    public string At { get; init; } = "region:center";
}

/// <summary>The Master's limits: traps alive at once and live points per wave.</summary>
public sealed record ScenarioBudgets
{
    public int MaxLiveTraps { get; init; }
    public int LivePoints { get; init; }
}

/// <summary>How the pot is split: the percentage burned off any payout to the challengers.</summary>
public sealed record ScenarioPrizePolicy
{
    public int BurnPercent { get; init; }
}
