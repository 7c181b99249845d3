/*
 * Draws the match HUD on the screen-space layer each frame from an IMatchView, with HudText
 * wrapping long overlay lines. DrawGUI picks one screen in a fixed order: a join failure, then any
 * status line (with lobby seat details when the view is a RemoteMatchDirector), and only then the
 * corner panel with waves, units, budget, traps, possession, seats, controls and banner. On that
 * last screen, the payout report replaces the plain outcome line once a result arrives. Shapes and
 * labels are built once in the constructor, and their text, size and position are reset on every
 * call.
 */
using GolgedarEngine;
using SFML.Graphics;
using SFML.System;
using Galtarex.Contracts;
using Galtarex.Net;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Wraps text on word boundaries. A single word longer than the column count is handed back on
/// its own line rather than broken: this HUD's words are sentences, and breaking inside one
/// would read worse than running over.
/// </summary>
internal static class HudText
{
    /// <summary>
    /// Text that already fits comes back as one unchanged line. Otherwise words are packed
    /// greedily; with 10 columns, "alpha beta gamma" gives "alpha beta" (5+1+4=10, which still
    /// fits) and then "gamma".
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int columns)
    {
        if (text.Length <= columns)
        {
            yield return text;
            yield break;
        }

        var line = new System.Text.StringBuilder();
        // Splitting on single spaces keeps empty entries, so a run of spaces survives as extra
        // spaces inside a line.
        foreach (var word in text.Split(' '))
        {
            // The length check applies only when the line already holds a word, so a word longer
            // than the columns starts a fresh line and is never cut.
            if (line.Length > 0 && line.Length + 1 + word.Length > columns)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        // The last partly filled line is still pending here and must be flushed.
        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }
}

/// <summary>
/// The smallest HUD that tells whether the slice works: wave progress, the <c>master units</c>
/// count, live budget, trap count, challenger seats, and the outcome screen with its award
/// breakdown.
/// </summary>
public sealed class MasterHud : GameObject
{
    private const float PanelWidth = 360f;
    private const float PanelHeight = 178f;
    private const float PanelLeft = 12f;
    private const float PanelTop = 12f;
    private const float PanelBottom = PanelTop + PanelHeight;
    /// <summary>
    /// Overlay message lines are wrapped at this many characters before they are laid into the
    /// fixed-width overlay panel.
    /// </summary>
    private const int OverlayWrapColumns = 68;

    private readonly IMatchView _view;
    // Whether the match was launched from the Battlefield; adds the [Esc] hints.
    private readonly bool _battlefieldLaunched;

    private readonly RectangleShape _panel;
    private readonly RectangleShape _overlayPanel;
    private readonly RectangleShape _resultPanel;
    private readonly TextLabel _title;
    private readonly TextLabel _status;
    private readonly TextLabel _verbs;
    private readonly TextLabel _seats;
    private readonly TextLabel _banner;
    private readonly TextLabel _outcome;
    private readonly TextLabel _overlay;
    private readonly TextLabel _result;

    public MasterHud(IMatchView view, bool battlefieldLaunched = false)
        : base(string.Empty, solid: false)
    {
        _view = view;
        _battlefieldLaunched = battlefieldLaunched;

        _panel = new RectangleShape(new Vector2f(PanelWidth, PanelHeight))
        {
            Position = new Vector2f(PanelLeft, PanelTop),
            FillColor = new Color(8, 12, 20, 210),
            OutlineColor = new Color(70, 110, 150, 190),
            OutlineThickness = 1f
        };

        _overlayPanel = new RectangleShape
        {
            FillColor = new Color(6, 10, 18, 232),
            OutlineColor = new Color(70, 110, 150, 200),
            OutlineThickness = 1f
        };
        _resultPanel = new RectangleShape
        {
            FillColor = new Color(6, 10, 18, 236),
            OutlineColor = new Color(150, 190, 130, 200),
            OutlineThickness = 1f
        };

        // Offsets are measured from the panel's top-left corner. The seat, banner and outcome rows
        // sit below PanelHeight, so they draw beneath the panel rectangle rather than inside it.
        _title = Label(size: 20, new Color(235, 240, 250), new Vector2f(PanelLeft + 12f, PanelTop + 8f));
        _status = Label(size: 15, new Color(190, 205, 225), new Vector2f(PanelLeft + 12f, PanelTop + 38f));
        _verbs = Label(size: 12, new Color(150, 170, 195), new Vector2f(PanelLeft + 12f, PanelTop + 120f));
        _seats = Label(size: 13, new Color(200, 214, 232), new Vector2f(PanelLeft + 12f, PanelTop + 188f));
        _banner = Label(size: 19, new Color(255, 226, 150), new Vector2f(PanelLeft + 12f, PanelTop + 286f));
        _outcome = Label(size: 30, new Color(255, 240, 200), new Vector2f(PanelLeft + 12f, PanelTop + 324f));

        // These two start without a position because DrawOverlay and DrawResults place them every
        // frame from the current line count.
        _overlay = Label(size: 16, new Color(220, 232, 248), default);
        _result = Label(size: 16, new Color(226, 240, 224), default);
    }

    /// <summary>Nothing on the world layer; the HUD draws in <see cref="DrawGUI"/>.</summary>
    public override void Draw() { }

    /// <summary>Drawn on the screen-space GUI layer, above the world.</summary>
    public override void DrawGUI()
    {
        // A failed join says what the server answered and asks for nothing — no seats, no
        // verbs, so nothing else here would add up.
        var failure = _view.Failure;
        if (failure is not null)
        {
            if (_battlefieldLaunched)
            {
                // Only the local copy is extended; the view's failure text is left as it is.
                failure += "\n\n[Esc] back to the battlefield";
            }

            DrawOverlay($"{nameof(Galtarex)}", failure, new Color(255, 190, 180));
            return;
        }

        // While a status line is set (connecting, the lobby), it replaces the HUD.
        var line = _view.StatusLine;
        // An empty status line counts as no status, so the normal HUD shows.
        if (line is not null && line.Length > 0)
        {
            // Seat counts and the start prompt exist only on a remote director that is still in
            // its lobby; any other view shows the bare status line.
            if (_view is RemoteMatchDirector remote && remote.InLobby)
            {
                if (remote.LobbyOpenSeats > 0 || remote.LobbyBotSeats > 0)
                {
                    line += $"\n{remote.LobbyOpenSeats} open seat(s)";
                    if (remote.LobbyBotSeats > 0)
                    {
                        line += $" · {remote.LobbyBotSeats} bot seat(s)";
                    }

                    if (remote.LobbyOpenSeats > 0 && remote.LobbyUnclaimedBecomeBots)
                    {
                        line += "\nseats still open at the start are filled by bots";
                    }
                }

                if (remote.IsMasterSeat)
                {
                    line += "\n[Enter] start the match";
                }
            }

            DrawOverlay(_view.ScenarioName, line, new Color(220, 232, 248));
            return;
        }

        // A negative wave index is clamped, so before the first wave the panel reads "wave 1/N";
        // index 2 of 5 reads "wave 3/5".
        _title.Value = _view.ScenarioName;
        _status.Value = string.Join("\n",
            $"wave {Math.Max(0, _view.WaveIndex) + 1}/{_view.WaveCount}   {_view.WaveStateText}",
            $"master units {_view.MasterUnits}   challengers {_view.LiveChallengers}",
            $"live budget {_view.LiveBudget}   traps {_view.Traps.Count}/{_view.MaxLiveTraps}",
            Possession());
        _seats.Value = SeatStrip();
        // A seat with creator slots lists them with the possession verbs; any other seat gets
        // its movement and casts.
        _verbs.Value = (_view.CreatorSlots.Count > 0
                           ? "[" + string.Join("][", _view.CreatorSlots.Select((slot, i) => $"{i + 1}={slot}")) + "]" +
                             "  LMB possess  RMB release  WASD steer  Space swing"
                           : "WASD move  Shift run  Space jump  LMB swing  1-4 cast" +
                             (_view.SeatClassId is { Length: > 0 } cls ? $"   [{cls}]" : string.Empty)) +
                         $"\nMMB drag / wheel zoom{(_battlefieldLaunched ? "   [Esc] leave the match" : string.Empty)}";
        // A rejection, when present, hides the banner for that frame.
        _banner.Value = _view.LastRejection ?? _view.Banner ?? string.Empty;

        Engine.Window.Draw(_panel);
        _title.Draw();
        _status.Draw();
        _verbs.Draw();

        if (!string.IsNullOrEmpty(_seats.Value))
        {
            _seats.Draw();
        }

        if (!string.IsNullOrEmpty(_banner.Value))
        {
            _banner.Draw();
        }

        // The payout report takes the place of the bare outcome line.
        if (_view.Result is { } result)
        {
            DrawResults(result);
        }
        else if (_view.IsFinished)
        {
            // Any outcome other than the two named wins, including unknown values, reads as
            // aborted.
            _outcome.Value = _view.Outcome switch
            {
                MatchOutcome.ChallengersWon => "CHALLENGERS CLEARED IT",
                MatchOutcome.MasterWon => "THE GAUNTLET HOLDS",
                _ => "MATCH ABORTED"
            };
            _outcome.Draw();
        }
    }

    private void DrawResults(MatchEnded result)
    {
        var lines = new List<string>
        {
            $"{result.Outcome.ToUpperInvariant()} — {result.WavesCleared} wave(s) cleared",
            string.Empty
        };

        // An empty award list still produces a report, so the pot figures below always show.
        if (result.Awards.Count == 0)
        {
            lines.Add("No payouts — the pot returns to the Master.");
        }
        else
        {
            foreach (var award in result.Awards)
            {
                var who = string.IsNullOrWhiteSpace(award.DisplayName)
                    ? $"seat #{award.ChallengerId}"
                    : award.DisplayName;
                // Names are cut or padded to 18 columns and amounts right-aligned in 8, so the
                // columns line up under the fixed font layout.
                lines.Add($"{Pad(who, 18)} {award.Amount,8}   {award.Reason}");
            }
        }

        lines.Add(string.Empty);
        lines.Add($"pot {result.Pot}   returned {result.ReturnedToMaster}   burned {result.Burned}");

        if (_battlefieldLaunched)
        {
            lines.Add(string.Empty);
            lines.Add("[Esc] back to the battlefield");
        }

        _result.Value = string.Join('\n', lines);

        const float ResultWidth = 560f;
        // Each line takes 20 pixels on top of a 44-pixel margin, so 6 lines give a 164-pixel panel
        // centred in the window.
        var resultHeight = 44f + lines.Count * 20f;
        var resultLeft = (Engine.Settings.Width - ResultWidth) * 0.5f;
        var resultTop = (Engine.Settings.Height - resultHeight) * 0.5f;

        _resultPanel.Size = new Vector2f(ResultWidth, resultHeight);
        _resultPanel.Position = new Vector2f(resultLeft, resultTop);
        _result.Position = new Vector2f(resultLeft + 20f, resultTop + 20f);

        Engine.Window.Draw(_resultPanel);
        _result.Draw();
    }

    /// <summary>
    /// The title is followed by a blank line. Each message line, split on '\n', is wrapped on its
    /// own, so explicit breaks in the message are kept.
    /// </summary>
    private void DrawOverlay(string title, string message, Color color)
    {
        var lines = new List<string> { title, string.Empty };
        foreach (var line in message.Split('\n'))
        {
            lines.AddRange(HudText.Wrap(line, OverlayWrapColumns));
        }

        _overlay.Value = string.Join('\n', lines);
        _overlay.Color = color;

        const float OverlayWidth = 620f;
        // Height grows by 20 per wrapped line; for example, a title, a blank line and three
        // message lines give 40 + 5 × 20 = 140.
        var overlayHeight = 40f + lines.Count * 20f;
        var overlayLeft = (Engine.Settings.Width - OverlayWidth) * 0.5f;
        var overlayTop = (Engine.Settings.Height - overlayHeight) * 0.5f;

        _overlayPanel.Size = new Vector2f(OverlayWidth, overlayHeight);
        _overlayPanel.Position = new Vector2f(overlayLeft, overlayTop);
        _overlay.Position = new Vector2f(overlayLeft + 20f, overlayTop + 18f);

        Engine.Window.Draw(_overlayPanel);
        _overlay.Draw();
    }

    /// <summary>
    /// Every occupant currently on the Arena, with their health: who is in there, and how
    /// bruised, is the whole point of the panel.
    /// </summary>
    private string SeatStrip()
    {
        // With no snapshot or no players, the strip is empty and DrawGUI skips drawing it.
        var frame = _view.Snapshot;
        if (frame is null || frame.Players.Count == 0)
        {
            return string.Empty;
        }

        var lines = new List<string>();
        foreach (var player in frame.Players)
        {
            // Players whose position fails the arena's Contains check are left out, so the strip
            // lists only occupants inside the Arena.
            if (!_view.Arena.Contains(player.X, player.Y, 6f))
            {
                continue;
            }

            // A blank username falls back to the seat number.
            var name = string.IsNullOrWhiteSpace(player.Username) ? $"seat #{player.PlayerId}" : player.Username;
            lines.Add(player.IsAlive
                ? $"{Pad(name, 16)} {player.Health,4:F0}/{player.MaxHealth:F0}"
                : $"{Pad(name, 16)}  down");
        }

        return string.Join('\n', lines);
    }

    private string Possession()
    {
        // Entity id 0 is read as not possessing anything.
        if (_view.PossessedEntityId != 0)
        {
            return $"possessing #{_view.PossessedEntityId}";
        }

        var cooldown = _view.PossessionCooldownTicks;
        // The one added second keeps any remaining cooldown from reading as "0s".
        return cooldown <= 0
            ? "possession ready"
            : $"possession ready in {(cooldown / MatchSimulation.DefaultTickRate) + 1}s";
    }

    /// <summary>
    /// Shorter text is padded and longer text is truncated, so the result is always exactly the
    /// given width.
    /// </summary>
    private static string Pad(string text, int width) =>
        text.Length < width ? text.PadRight(width) : text[..width];

    /// <summary>
    /// Every label uses the main font with a dark 2-pixel outline, so text stays readable over the
    /// world layer.
    /// </summary>
    private static TextLabel Label(uint size, Color color, Vector2f position)
    {
        return new TextLabel(GameAssets.MainFont, size)
        {
            Position = position,
            Color = color,
            OutlineColor = new Color(0, 0, 0, 190),
            OutlineThickness = 2f
        };
    }
}
