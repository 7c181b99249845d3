namespace Galtarex.Host.Serve;

/// <summary>What the room's creator asked for one challenger seat.</summary>
public enum SeatIntentKind
{
    /// <summary>The seat waits for a joining player.</summary>
    Open,

    /// <summary>A bot plays the seat.</summary>
    Bot,
}

/// <summary>One challenger seat of a plan; a bot seat may name its class and difficulty.</summary>
public sealed record SeatIntent(SeatIntentKind Kind, string? ClassId = null, string? Difficulty = null);

/// <summary>
/// The room's challenger seats as its creator set them (<c>--seats</c>), overriding the
/// scenario's own challenger table. Written as the create-room form sends it: one entry per seat,
/// comma-separated — <c>open</c>, <c>absent</c> or <c>bot[:class[:difficulty]]</c>. An absent seat
/// is no seat at all, so it is left out of <see cref="Seats"/>.
/// </summary>
public sealed class RoomSeatPlan
{
    public RoomSeatPlan(IReadOnlyList<SeatIntent> seats)
    {
        Seats = seats ?? throw new ArgumentNullException(nameof(seats));
    }

    public IReadOnlyList<SeatIntent> Seats { get; }

    public int OpenSeatCount => Seats.Count(seat => seat.Kind == SeatIntentKind.Open);

    public int BotSeatCount => Seats.Count(seat => seat.Kind == SeatIntentKind.Bot);

    /// <summary>Reads a plan; throws <see cref="FormatException"/> naming the entry it cannot read.</summary>
    public static RoomSeatPlan Parse(string text)
    {
        var seats = new List<SeatIntent>();
        foreach (var entry in text.Split(',', StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split(':', StringSplitOptions.TrimEntries);
            switch (parts[0].ToLowerInvariant())
            {
                case "open" when parts.Length == 1:
                    seats.Add(new SeatIntent(SeatIntentKind.Open));
                    break;
                case "absent" when parts.Length == 1:
                    break;
                case "bot" when parts.Length <= 3:
                    // An empty class or difficulty falls back to the scenario's bot defaults.
                    seats.Add(new SeatIntent(SeatIntentKind.Bot,
                        parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                        parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null));
                    break;
                default:
                    throw new FormatException($"'{entry}' is not a seat (open, absent or bot[:class[:difficulty]])");
            }
        }
        if (seats.Count == 0)
            throw new FormatException($"'{text}' names no open or bot seat");
        return new RoomSeatPlan(seats);
    }

    public override string ToString() => string.Join(",", Seats.Select(seat => seat.Kind == SeatIntentKind.Open
        ? "open"
        : string.Join(':', new[] { "bot", seat.ClassId ?? string.Empty, seat.Difficulty ?? string.Empty }.Reverse()
            .SkipWhile(part => part.Length == 0).Reverse())));
}
