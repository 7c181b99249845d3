/*
 * Draws the battlefield room browser each GUI frame, reading its state from a BattlefieldDirector
 * and that director's Client. The order is fixed: title bar, identity corner, room list, detail
 * and hint column, and status bar. Then it draws either the create form or the joining overlay,
 * and finally the login panel on top of everything. One RectangleShape is set up again before
 * every panel, highlight, dim layer and chip, so each use assigns its own size, position, fill and
 * outline. RowHits is cleared and refilled during the draw, so click handling sees only the rows
 * on screen this frame. A frame counter drives the blinking caret and the animated dots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using Galtarex.Accounts;
using Galtarex.Net;
using GolgedarEngine;

namespace Galtarex.Game;

/// <summary>
/// The battlefield browser: a title bar, a left room list, a right detail panel
/// previewing the selected room with key hints beneath it, and a status bar for
/// connection progress and failures — titled "BATTLEFIELD". Panels are drawn with a reused
/// <see cref="RectangleShape"/>; text goes through the shared
/// <see cref="GameAssets.MainFont"/>.
/// </summary>
public sealed class BattlefieldScreen : GameObject
{
    /// <summary>
    /// Gap between panels, between panels and window edges, and the inner padding of several
    /// panels.
    /// </summary>
    private const float Margin = 12f;

    private const float TitleBarHeight = 56f;
    private const float StatusBarHeight = 44f;
    /// <summary>
    /// The room list takes whatever width is left. For a 1280-wide window the list is 1280 - 520 -
    /// 36 = 724 wide, running from x 12 to 736, and this column starts at 1280 - 520 - 12 = 748.
    /// </summary>
    private const float RightColumnWidth = 520f;
    /// <summary>
    /// Two 13-point text lines fit in one row. The highlight and the click rectangle both use
    /// RowHeight - 4, so rows are 42 tall with 4 pixels between them.
    /// </summary>
    private const float RowHeight = 46f;
    private const float ChipWidth = 132f;
    /// <summary>
    /// Column counts passed to HudText.Wrap: the narrower value is for the 520-wide detail column,
    /// and the wider one for the centred modal panels.
    /// </summary>
    private const int DetailWrapColumns = 56;
    private const int ModalWrapColumns = 76;

    /// <summary>
    /// Alpha values below 255 let whatever was drawn earlier in the frame show through the panels
    /// and the dim layer.
    /// </summary>
    private static readonly Color PanelFill = new(8, 12, 20, 210);
    private static readonly Color PanelOutline = new(70, 110, 150, 190);
    private static readonly Color RowSelectedFill = new(30, 48, 70, 220);
    private static readonly Color DimFill = new(0, 0, 0, 150);
    private static readonly Color TitleColor = new(235, 240, 250);
    private static readonly Color BodyColor = new(190, 205, 225);
    private static readonly Color DimColor = new(150, 170, 195);
    private static readonly Color ErrorColor = new(255, 190, 180);
    private static readonly Color AccentColor = new(255, 226, 150);

    private readonly BattlefieldDirector _director;
    private readonly TextLabel _title;
    private readonly TextLabel _address;
    private readonly TextLabel _identity;

    private readonly TextLabel _listHeader;
    /// <summary>
    /// A pool of row labels picked by row % 16. Each label is drawn right after it is set, so
    /// reusing one within a frame still shows every row correctly.
    /// </summary>
    private readonly TextLabel[] _rows;
    private readonly TextLabel _detail;
    private readonly TextLabel _hints;
    private readonly TextLabel _error;
    private readonly TextLabel _status;

    private readonly TextLabel _modalTitle;
    private readonly TextLabel _modalBody;
    /// <summary>
    /// DrawSeatChips indexes this array by seat across the director's Chips list, so that list may
    /// hold at most SeatChipCount entries.
    /// </summary>
    private readonly TextLabel[] _chipLabels;

    /// <summary>
    /// Shared by Panel, Dim, the row highlight and the seat chips.
    /// </summary>
    private readonly RectangleShape _rect = new();
    /// <summary>
    /// Index of the first room shown. It persists across frames, so the list only scrolls when the
    /// selection leaves the visible window.
    /// </summary>
    private int _firstRow;
    /// <summary>
    /// Counts DrawGUI calls. Caret and Dots turn it into animation, so animation speed follows the
    /// frame rate.
    /// </summary>
    private int _frame;

    /// <summary>The visible rows and the room index each one shows; rebuilt every draw so
    /// a click only ever hits something that is actually on screen.</summary>
    internal readonly List<(FloatRect Bounds, int RoomIndex)> RowHits = [];

    /// <summary>
    /// Every label is created once here and then re-valued and redrawn each frame, so no text
    /// objects are allocated while drawing.
    /// </summary>
    public BattlefieldScreen(BattlefieldDirector director) : base("")
    {
        _director = director;

        _title = Label(26, TitleColor);
        _address = Label(13, DimColor);
        _identity = Label(14, BodyColor);
        _listHeader = Label(14, DimColor);
        _rows = new TextLabel[16];
        for (var i = 0; i < _rows.Length; i++) _rows[i] = Label(13, BodyColor);
        _detail = Label(14, BodyColor);
        _hints = Label(13, DimColor);
        _error = Label(13, ErrorColor);
        _status = Label(13, BodyColor);
        _modalTitle = Label(20, TitleColor);
        _modalBody = Label(15, BodyColor);
        _chipLabels = new TextLabel[BattlefieldDirector.SeatChipCount];
        for (var i = 0; i < _chipLabels.Length; i++) _chipLabels[i] = Label(13, TitleColor);
    }

    /// <summary>
    /// Left empty because all of this object's drawing happens in DrawGUI.
    /// </summary>
    public override void Draw() { }

    public override void DrawGUI()
    {
        // Advanced once per GUI draw so the caret and dots animate.
        _frame++;
        // Cleared first so hits from a previous frame, such as rows that have since scrolled away,
        // can never be clicked.
        RowHits.Clear();
        var width = (float)Engine.Settings.Width;
        var height = (float)Engine.Settings.Height;

        DrawTitleBar(width);
        DrawIdentityCorner(width);

        // Any mode other than Browse, or an open login panel, covers the list. The rows are still
        // drawn but register no hits, so a click cannot select a row under the dim layer.
        var modalOpen = _director.Mode is not BattlefieldMode.Browse || _director.LoginOpen;
        DrawRoomList(width, height, hitTestable: !modalOpen);
        DrawDetailAndHints(width, height);
        DrawStatusBar(width, height);

        // Create and Joining are mutually exclusive. The login panel is checked separately and
        // drawn last, so it sits above either of them.
        if (_director.Mode == BattlefieldMode.Create)
            DrawCreateForm(width, height);
        else if (_director.Mode == BattlefieldMode.Joining)
            DrawJoiningOverlay(width, height);

        if (_director.LoginOpen)
            DrawLoginPanel(width, height);
    }

    private void DrawTitleBar(float width)
    {
        Panel(0, 0, width, TitleBarHeight);
        _title.Value = "BATTLEFIELD";
        _title.Position = new Vector2f(20f, 8f);
        _title.Draw();

        var client = _director.Client;
        // Shows the directory host and how many rooms the client currently lists.
        _address.Value = $"directory {client.Host} — {client.Rooms.Count} room(s) listed";
        _address.Position = new Vector2f(240f, 22f);
        _address.Draw();
    }

    private void DrawIdentityCorner(float width)
    {
        var account = _director.Account;
        string line1, line2;
        // Priority order: editing the guest name wins, then a pending one-off identity, then the
        // account phase.
        if (_director.EditingGuestName)
        {
            line1 = $"rename: {_director.TextBuffer}{Caret()}";
            line2 = "[Enter] save   [Esc] cancel";
        }
        else if (_director.OneShot is { } oneShot)
        {
            line1 = $"one-off: {oneShot.DisplayName}";
            line2 = "next join only — [G] cancel";
        }
        else
        {
            (line1, line2) = account.Phase switch
            {
                AccountPhase.SignedIn => (
                    $"{account.Identity.DisplayName}  {VerifiedBadge()}",
                    "golgufus account   [L] sign out"),
                AccountPhase.Exchanging => ("signing in" + Dots(), "[Esc] cancel"),
                AccountPhase.Failed => ("sign-in failed", "[L] retry"),
                _ when account.FailureMessage is { Length: > 0 } reason => ($"guest: {account.Identity.DisplayName}", $"{reason}   [L] sign in"),
                _ => ($"guest: {account.Identity.DisplayName}", "[L] sign in   [N] rename   [G] play once"),
            };
        }

        _identity.Value = line1 + "\n" + line2;
        // Anchored 380 pixels in from the right edge, so it stays in the corner at any window
        // width.
        _identity.Position = new Vector2f(width - 380f, 10f);
        _identity.Draw();
    }

    private void DrawStatusBar(float width, float height)
    {
        Panel(0, height - StatusBarHeight, width, StatusBarHeight);
        var client = _director.Client;
        string status;
        Color color;
        // A client failure takes precedence over a progress line, and the idle hint shows only
        // when neither is set.
        if (client.Failure is { } failure)
        {
            // At most two wrapped lines of the failure.
            status = string.Join('\n', HudText.Wrap(failure, 150).Take(2));
            color = ErrorColor;
        }
        else if (client.StatusLine is { } progress)
        {
            status = progress;
            color = BodyColor;
        }
        else
        {
            status = "battlefield live — the list refreshes itself; [R] refreshes it now";
            color = DimColor;
        }

        _status.Value = status;
        _status.Color = color;
        _status.Position = new Vector2f(20f, height - StatusBarHeight + 6f);
        _status.Draw();
    }

    private void DrawRoomList(float width, float height, bool hitTestable)
    {
        var panelX = Margin;
        var panelY = TitleBarHeight + 12f;
        // Subtracts the 520-wide right column plus three 12-pixel margins: left edge, middle gap
        // and right edge.
        var panelW = width - RightColumnWidth - 36f;
        var panelH = height - panelY - StatusBarHeight - Margin;
        Panel(panelX, panelY, panelW, panelH);

        _listHeader.Value = "rooms";
        _listHeader.Position = new Vector2f(panelX + Margin, panelY + 8f);
        _listHeader.Draw();

        var rooms = _director.Client.Rooms;
        var top = panelY + 34f;
        // With a 720-tall window, panelH = 720 - 68 - 44 - 12 = 596, so (596 - 40) / 46 floors to
        // 12 rows. Math.Max keeps at least one row on tiny windows.
        var visibleRows = Math.Max(1, (int)((panelH - 40f) / RowHeight));

        if (rooms.Count == 0)
        {
            // Until the client reaches the Listed phase the list is not known to be empty, so only
            // an ellipsis is shown.
            _rows[0].Value = _director.Client.Phase == ConnectionPhase.Listed
                ? "no rooms yet — [C] create one, or [P] play locally"
                : "…";
            _rows[0].Position = new Vector2f(panelX + Margin, top + 4f);
            _rows[0].Draw();
            return;
        }

        // Scroll so the selection is always visible.
        var selected = _director.SelectedIndex;
        if (selected < _firstRow) _firstRow = selected;
        // Scrolls down just enough. With 12 visible rows, _firstRow 0 and selection 15, _firstRow
        // becomes 15 - 12 + 1 = 4, showing rooms 4 to 15.
        if (selected >= _firstRow + visibleRows) _firstRow = selected - visibleRows + 1;
        // Keeps the window full when the list shrinks and never negative. With 10 rooms and 12
        // rows, the upper bound is Math.Max(0, -2) = 0.
        _firstRow = Math.Clamp(_firstRow, 0, Math.Max(0, rooms.Count - visibleRows));

        // Stops at whichever comes first: the visible row count or the end of the list.
        for (var row = 0; row < visibleRows && _firstRow + row < rooms.Count; row++)
        {
            var index = _firstRow + row;
            var room = rooms[index];
            var y = top + row * RowHeight;

            // The highlight is drawn before the label so the text sits on top of it.
            if (index == selected)
            {
                _rect.Size = new Vector2f(panelW - 8f, RowHeight - 4f);
                _rect.Position = new Vector2f(panelX + 4f, y);
                _rect.FillColor = RowSelectedFill;
                _rect.OutlineColor = PanelOutline;
                _rect.OutlineThickness = 1f;
                Engine.Window.Draw(_rect);
            }

            var label = _rows[row % _rows.Length];
            label.Value = $"{room.RoomName}   [{room.State}]\n{room.ScenarioName} · {room.OpenSeats} open / {room.BotSeats} bot / {room.HumansSeated} taken · pot {room.Pot}";
            label.Position = new Vector2f(panelX + 14f, y + 3f);
            label.Draw();

            // The hit rectangle matches the highlight rectangle exactly, and it records the room
            // index rather than the row number.
            if (hitTestable)
                RowHits.Add((new FloatRect(panelX + 4f, y, panelW - 8f, RowHeight - 4f), index));
        }
    }

    private void DrawDetailAndHints(float width, float height)
    {
        var columnX = width - RightColumnWidth - Margin;
        var panelY = TitleBarHeight + 12f;
        // The detail panel has a fixed height, and the hints panel below fills whatever height
        // remains.
        var detailH = 330f;

        Panel(columnX, panelY, RightColumnWidth, detailH);

        var rooms = _director.Client.Rooms;
        var lines = new List<string>();
        // SelectedIndex can point past a list that has just shrunk, so that case shows the
        // placeholder instead of indexing out of range.
        if (rooms.Count == 0 || _director.SelectedIndex >= rooms.Count)
        {
            lines.Add("no room selected");
        }
        else
        {
            var room = rooms[_director.SelectedIndex];
            lines.Add(room.RoomName);
            lines.Add(string.Empty);
            lines.Add($"scenario  {room.ScenarioName} (rev {room.ScenarioRevision})");
            lines.Add($"state     {room.State}" + (room.MasterSeated ? " · master seated" : " · master seat open"));
            lines.Add($"seats     {room.SeatCount} — {room.OpenSeats} open / {room.BotSeats} bot / {room.HumansSeated} taken");
            lines.Add($"pot       {room.Pot}");
            lines.Add(string.Empty);
            var players = room.Players.Count == 0 ? "nobody yet" : string.Join(", ", room.Players);
            // The players line is wrapped so long name lists stay inside the 520-wide column.
            foreach (var wrapped in HudText.Wrap("players   " + players, DetailWrapColumns))
                lines.Add(wrapped);
        }

        _detail.Value = string.Join('\n', lines);
        _detail.Position = new Vector2f(columnX + 16f, panelY + Margin);
        _detail.Draw();

        // ---- key hints + last error, anchored above the status bar --------
        var hintsY = panelY + detailH + Margin;
        // Stretches the hints panel down to one margin above the status bar.
        var hintsH = height - hintsY - StatusBarHeight - Margin;
        Panel(columnX, hintsY, RightColumnWidth, hintsH);

        // An empty class string means none was chosen, and it is shown as the server default.
        var classLabel = _director.ChosenClass.Length > 0 ? _director.ChosenClass : "server default";
        var scenarioLabel = _director.LocalScenarioName ?? "none built";
        _hints.Value = string.Join('\n',
            "[Up/Down] select    [Enter] join as challenger",
            "[M] join as master  [R] refresh now",
            $"[C] create a room   [T] class: {classLabel}",
            $"[ [ ] ] local scenario: {scenarioLabel}",
            "[P] play locally (no server)",
            "[Q] quit");
        _hints.Position = new Vector2f(columnX + 16f, hintsY + 10f);
        _hints.Draw();

        if (_director.BrowseError is { } localError)
        {
            _error.Value = string.Join('\n', HudText.Wrap(localError, DetailWrapColumns));
            // The error sits one status-bar height above the bottom of the hints panel, below the
            // six hint lines.
            _error.Position = new Vector2f(columnX + 16f, hintsY + hintsH - StatusBarHeight);
            _error.Draw();
        }
    }

    private void DrawCreateForm(float width, float height)
    {
        // The dim layer goes down first so the whole browser behind the form is darkened.
        Dim(width, height);

        var panelW = 720f;
        var panelH = 480f;
        // Centred on both axes. For a 1280 by 720 window the form's top-left is (280, 120).
        var x = (width - panelW) * 0.5f;
        var y = (height - panelH) * 0.5f;
        Panel(x, y, panelW, panelH);

        _modalTitle.Value = "CREATE ROOM";
        _modalTitle.Position = new Vector2f(x + 24f, y + 16f);
        _modalTitle.Draw();

        var lines = new List<string>
        {
            $"scenario   < {_director.CreateScenarioName} >      [Left/Right] cycle",
            string.Empty,
            "seats      [1-4] cycle a seat: open > bot > absent",
            "           [B] bot class   [V] bot difficulty",
            string.Empty,
            string.Empty,
            $"plan       {_director.SeatsPreview ?? "scenario default (no seats overridden)"}",
            string.Empty,
            $"pot        {_director.CreatePot}      [+/-] step",
            $"name       {RoomNameFieldText()}",
            string.Empty,
        };
        // The local form error comes first, then every refusal the client recorded, each followed
        // by its fix hint. An empty refusal list adds nothing.
        if (_director.CreateError is { } formError)
            lines.AddRange(HudText.Wrap(formError, ModalWrapColumns));
        foreach (var refusal in _director.Client.LastRefusal)
        {
            lines.AddRange(HudText.Wrap($"refused — {refusal.Message}", ModalWrapColumns));
            lines.AddRange(HudText.Wrap($"   fix: {refusal.FixHint}", ModalWrapColumns));
        }

        _modalBody.Value = string.Join('\n', lines);
        _modalBody.Color = BodyColor;
        _modalBody.Position = new Vector2f(x + 24f, y + 64f);
        _modalBody.Draw();

        // Chips line up with the blank lines after the "seats" lines: 72 is roughly four lines of
        // the 15-point body text below the body's top.
        DrawSeatChips(x + 150f, y + 64f + 72f);

        // Reuses the label from the hints panel, which was already drawn this frame;
        // DrawDetailAndHints sets it again next frame.
        _hints.Value = "[Enter] create   [Esc] back";
        _hints.Position = new Vector2f(x + 24f, y + panelH - 36f);
        _hints.Draw();
    }

    private void DrawSeatChips(float x, float y)
    {
        var chips = _director.Chips;
        for (var seat = 0; seat < chips.Count; seat++)
        {
            var chip = chips[seat];
            var fill = chip switch
            {
                SeatPlanChip.Open => new Color(24, 52, 40, 235),
                SeatPlanChip.Bot => new Color(58, 44, 18, 235),
                _ => new Color(20, 24, 32, 235),
            };
            var text = chip switch
            {
                SeatPlanChip.Open => $"{seat + 1}: open",
                SeatPlanChip.Bot => $"{seat + 1}: {BotChipText(seat)}",
                _ => $"{seat + 1}: —",
            };

            _rect.Size = new Vector2f(ChipWidth, 30f);
            // Chips are 132 wide on a 144 stride, leaving 12-pixel gaps. Four chips span 3 × 144 +
            // 132 = 564 pixels.
            _rect.Position = new Vector2f(x + seat * 144f, y);
            _rect.FillColor = fill;
            // Absent seats get a fainter outline and dim text, so they read as empty.
            _rect.OutlineColor = chip == SeatPlanChip.Absent ? new Color(60, 70, 85, 160) : PanelOutline;
            _rect.OutlineThickness = 1f;
            Engine.Window.Draw(_rect);

            var label = _chipLabels[seat];
            label.Value = text;
            label.Color = chip == SeatPlanChip.Absent ? DimColor : TitleColor;
            label.Position = new Vector2f(x + seat * 144f + 10f, y + 6f);
            label.Draw();
        }
    }

    private void DrawJoiningOverlay(float width, float height)
    {
        Dim(width, height);

        var panelW = 560f;
        var panelH = 120f;
        var x = (width - panelW) * 0.5f;
        var y = (height - panelH) * 0.5f;
        Panel(x, y, panelW, panelH);

        // Appends the animated dots to whatever status text the director reports while a join is
        // pending.
        _modalBody.Value = _director.JoiningStatus + Dots() + "\n\n[Esc] stop waiting";
        _modalBody.Color = BodyColor;
        _modalBody.Position = new Vector2f(x + 24f, y + 20f);
        _modalBody.Draw();
    }

    private void DrawLoginPanel(float width, float height)
    {
        Dim(width, height);

        var panelW = 660f;
        var panelH = 280f;
        var x = (width - panelW) * 0.5f;
        var y = (height - panelH) * 0.5f;
        Panel(x, y, panelW, panelH);

        _modalTitle.Value = "SIGN IN WITH GOLGUFUS";
        _modalTitle.Position = new Vector2f(x + 24f, y + 16f);
        _modalTitle.Draw();

        var account = _director.Account;
        var body = new List<string>();
        // Wrapped because the device-code address can exceed the modal's width.
        body.AddRange(HudText.Wrap($"1. open {_director.DeviceCodeUrl} and generate a pairing code", ModalWrapColumns));
        body.Add("2. type the code here:");
        body.Add(string.Empty);
        // Shows the live buffer with a blinking caret only while text entry is active, and a
        // prompt otherwise.
        body.Add(_director.TextEntryActive ? $"code: {_director.TextBuffer}{Caret()}" : "code: (press [L] to type a new code)");
        body.Add(string.Empty);
        // What is happening right now *inside* the panel — otherwise the only hint that
        // sign-in is running (and how to cancel it) is the corner widget.
        var bodyColor = BodyColor;
        // Only Exchanging and Failed add a line; other phases leave the body as built above.
        switch (account.Phase)
        {
            case AccountPhase.Exchanging:
                body.Add("signing in" + Dots());
                break;
            case AccountPhase.Failed:
                // A Failed phase with no message adds nothing and keeps the body colour.
                if (account.FailureMessage is { } failure)
                {
                    body.AddRange(HudText.Wrap(failure, ModalWrapColumns));
                    bodyColor = ErrorColor;
                }

                break;
        }

        _modalBody.Value = string.Join('\n', body);
        _modalBody.Color = bodyColor;
        _modalBody.Position = new Vector2f(x + 24f, y + 60f);
        _modalBody.Draw();

        // An in-flight exchange offers only cancel; otherwise the hint depends on whether a code
        // is being typed.
        _hints.Value = account.Phase == AccountPhase.Exchanging
            ? "[Esc] cancel"
            : _director.TextEntryActive
                ? "[Enter] sign in   [Esc] close"
                : "[L] type a new code   [Esc] close";
        _hints.Position = new Vector2f(x + 24f, y + panelH - 36f);
        _hints.Draw();
    }

    private string RoomNameFieldText()
    {
        if (_director.EditingRoomName)
            return _director.TextBuffer + Caret();
        // An empty room name shows a placeholder, since the form presents it as falling back to
        // the scenario name.
        return _director.CreateRoomName.Length > 0
            ? _director.CreateRoomName + "      [N] edit"
            : "(scenario name)      [N] edit";
    }

    private string VerifiedBadge() => _director.IdentityVerified ? "[verified]" : "[unverified]";

    /// <summary>
    /// Toggles every 25 frames: frames 0 to 24 show "_" and frames 25 to 49 show a space.
    /// </summary>
    private string Caret() => _frame / 25 % 2 == 0 ? "_" : " ";

    /// <summary>
    /// Cycles through zero to three dots, changing every 25 frames over a 100-frame cycle. For
    /// example, frame 60 gives 60 / 25 = 2 dots.
    /// </summary>
    private string Dots() => new('.', _frame / 25 % 4);

    private void Panel(float x, float y, float w, float h)
    {
        // Every property is reassigned because the shared rectangle may still hold a chip's or the
        // dim layer's settings.
        _rect.Size = new Vector2f(w, h);
        _rect.Position = new Vector2f(x, y);
        _rect.FillColor = PanelFill;
        _rect.OutlineColor = PanelOutline;
        _rect.OutlineThickness = 1f;
        Engine.Window.Draw(_rect);
    }

    private void Dim(float width, float height)
    {
        _rect.Size = new Vector2f(width, height);
        _rect.Position = new Vector2f(0f, 0f);
        _rect.FillColor = DimFill;
        // Zero thickness hides the outline, so the OutlineColor left over from the last use does
        // not matter.
        _rect.OutlineThickness = 0f;
        Engine.Window.Draw(_rect);
    }

    /// <summary>
    /// Every label gets a 2-pixel dark outline so text stays readable over translucent panels.
    /// </summary>
    private static TextLabel Label(uint size, Color color) => new(GameAssets.MainFont, size)
    {
        Color = color,
        OutlineColor = new Color(0, 0, 0, 190),
        OutlineThickness = 2f,
    };

    // Compact bot text for a chip: chips are narrow, so the difficulty shows as its
    // first letter only.
    private string BotChipText(int slot)
    {
        // An empty string means the seat has no class or difficulty set.
        var characterClass = _director.ChipClass(slot);
        var difficulty = _director.ChipDifficulty(slot);
        if (characterClass.Length == 0 && difficulty.Length == 0)
            return "bot";
        var cls = characterClass.Length == 0 ? "any" : characterClass;
        // Class "archer" with difficulty "hard" gives "archer/h". No class with "easy" gives
        // "any/e". A class with no difficulty shows only the class.
        return difficulty.Length == 0 ? cls : $"{cls}/{difficulty[..1]}";
    }
}
