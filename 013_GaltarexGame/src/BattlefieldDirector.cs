/*
 * Runs the battlefield browser's input each frame and keeps the state the screen draws. Loop polls
 * the directory client and any pending join first, then gives the keys to one handler: an open
 * text field, then the sign-in panel, then the current mode. The create form's chips, classes and
 * difficulties become seat strings in SeatPlan, which CreateRoom sends; the creator then waits in
 * Joining until the directory lists the room with a port or reports a refusal. Joining a listed
 * room and playing locally both end in Launch, which disposes the client, stores the plan on the
 * rooms and loads the match room. StartText and ReadText are shared by the sign-in code, guest
 * name and room name fields, and Enter commits the buffer according to the field in use.
 */
using BrileTec.Shared.GameData;
using Galtarex.Accounts;
using Galtarex.Contracts;
using GolgedarEngine;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// The battlefield browser's logic; <see cref="BattlefieldScreen"/> only draws what this holds.
/// It reads the keyboard and mouse each frame: the room list from the directory
/// (<see cref="Client"/>), the create-room form, joining a room as a challenger or the Master,
/// a local match, and the sign-in panel over <see cref="AccountService"/>. A launch hands a
/// <see cref="MatchLaunchPlan"/> to the rooms and loads the match room.
/// </summary>
public sealed class BattlefieldDirector : GameObject, IDisposable
{
    /// <summary>The create form's seats at most, keys 1–4.</summary>
    public const int SeatChipCount = 4;

    /// <summary>
    /// Each pot key moves the create pot by this much; lowering is floored at 0, so a pot of 50
    /// goes to 0.
    /// </summary>
    private const long PotStep = 100;

    /// <summary>Bot difficulty names (empty is the server's default).</summary>
    private static readonly string[] Difficulties = [string.Empty, "easy", "normal", "hard"];

    /// <summary>
    /// Which field typed keys go to; None hands the keys to the sign-in panel or the current mode.
    /// </summary>
    private enum TextTarget { None, Code, GuestName, RoomName }

    private readonly MatchRooms _rooms;
    private readonly AccountService _accounts;
    private readonly IReadOnlyList<string> _localScenarios;

    /// <summary>The classes a challenger or a bot can pick; the first entry, empty, leaves it to the server.</summary>
    private readonly string[] _classes;

    /// <summary>
    /// Chips start at the enum's zero value; the 1–4 keys step each one through the enum's first
    /// three values.
    /// </summary>
    private readonly SeatPlanChip[] _chips = new SeatPlanChip[SeatChipCount];
    /// <summary>
    /// Kept per seat whatever the chip is, but SeatPlan reads them only for bot seats; empty leaves
    /// the choice to the server.
    /// </summary>
    private readonly string[] _chipClasses = new string[SeatChipCount];
    private readonly string[] _chipDifficulties = new string[SeatChipCount];
    /// <summary>
    /// Set by any chip, class or difficulty key and never cleared here; until then a create sends
    /// no seats, so the scenario's own seats apply.
    /// </summary>
    private bool _seatsOverridden;
    /// <summary>
    /// The seat last stepped with a number key; B and V change that seat's class and difficulty,
    /// seat 0 until a chip is touched.
    /// </summary>
    private int _chipCursor;
    private int _classIndex;
    private int _localScenario;
    private int _createScenario;
    /// <summary>
    /// Caches the slot count per create-scenario index; the -1 makes the first read of CreateSlots
    /// load the scenario.
    /// </summary>
    private (int Scenario, int Slots) _createSlots = (-1, SeatChipCount);
    private TextTarget _text;

    /// <summary>The room being joined (by name), the role it is joined in and whether this client
    /// asked for it, while Mode is Joining.</summary>
    private (string RoomName, string Role, bool Created)? _joining;

    public BattlefieldDirector(MatchRooms rooms, string directoryHost, int directoryPort, AccountService accounts,
        IReadOnlyList<string> localScenarios)
        : base("")
    {
        _rooms = rooms;
        _accounts = accounts;
        _localScenarios = localScenarios;
        // Empty rather than null, so SeatPlan can test part lengths and Next finds the empty entry
        // at index 0.
        Array.Fill(_chipClasses, string.Empty);
        Array.Fill(_chipDifficulties, string.Empty);
        GameDataCatalog.Shared.EnsureDefaults();
        // The empty entry comes first and the catalog's classes follow in case-insensitive order;
        // EnsureDefaults runs before the keys are read.
        _classes = [string.Empty, .. GameDataCatalog.Shared.Classes.Keys.Order(StringComparer.OrdinalIgnoreCase)];
        Client = new BattlefieldClient(directoryHost, directoryPort);
    }

    public BattlefieldScreen? Screen { get; set; }
    public BattlefieldClient Client { get; }
    public BattlefieldMode Mode { get; private set; }
    public bool LoginOpen { get; private set; }

    // ---- identity ----
    public AccountSnapshot Account => _accounts.Snapshot;
    public string DeviceCodeUrl => _accounts.DeviceCodeUrl;

    /// <summary>A signed-in identity comes from a session the sign-in service issued.</summary>
    public bool IdentityVerified => Account.Phase == AccountPhase.SignedIn;

    /// <summary>A one-off identity for the next join only; null plays under the account.</summary>
    public PlayerIdentity? OneShot { get; private set; }

    public string TextBuffer { get; private set; } = string.Empty;
    public bool TextEntryActive => _text == TextTarget.Code;
    public bool EditingGuestName => _text == TextTarget.GuestName;
    public bool EditingRoomName => _text == TextTarget.RoomName;

    // ---- browsing ----
    public int SelectedIndex { get; private set; }
    public string ChosenClass => _classes[_classIndex];
    public string? LocalScenarioName => _localScenarios.Count > 0 ? _localScenarios[_localScenario] : null;
    public string? BrowseError { get; private set; }

    // ---- create form ----
    public string CreateScenarioName => _localScenarios.Count > 0 ? _localScenarios[_createScenario] : "(none built)";
    public long CreatePot { get; private set; } = 1000;
    public string CreateRoomName { get; private set; } = string.Empty;
    public string? CreateError { get; private set; }
    /// <summary>
    /// Slicing the array copies the first CreateSlots chips, so the screen gets a fresh array each
    /// read.
    /// </summary>
    public IReadOnlyList<SeatPlanChip> Chips => _chips[..CreateSlots];

    /// <summary>The chips the chosen scenario takes: one per challenger slot, at most four.</summary>
    public int CreateSlots => _createSlots.Scenario == _createScenario ? _createSlots.Slots
        : (_createSlots = (_createScenario, SlotsOf(CreateScenarioName))).Slots;
    public string ChipClass(int seat) => _chipClasses[seat];
    public string ChipDifficulty(int seat) => _chipDifficulties[seat];

    /// <summary>The seats as sent with a create; null while no chip was touched.</summary>
    public string? SeatsPreview => _seatsOverridden ? string.Join("  ", SeatPlan()) : null;

    // ---- joining ----
    public string JoiningStatus { get; private set; } = string.Empty;

    public override void Loop()
    {
        // Polling first keeps the room list and refusals current before the pending join is
        // checked.
        Client.Poll();
        // A launched join has disposed the client and loaded the match room, so nothing else runs
        // this frame.
        if (Mode == BattlefieldMode.Joining && TryFinishJoin())
            return;

        // An open field takes every key, so typing L, N or Q does not also trigger browse
        // commands.
        if (_text != TextTarget.None)
        {
            ReadText();
            return;
        }

        if (LoginOpen)
        {
            LoginKeys();
            return;
        }

        switch (Mode)
        {
            case BattlefieldMode.Browse:
                BrowseKeys();
                break;
            case BattlefieldMode.Create:
                CreateKeys();
                break;
            case BattlefieldMode.Joining:
                if (Pressed(Keyboard.Key.Escape))
                {
                    _joining = null;
                    Mode = BattlefieldMode.Browse;
                }

                break;
        }
    }

    public void Dispose() => Client.Dispose();

    private void BrowseKeys()
    {
        var rooms = Client.Rooms;
        // The list can shrink between frames; an empty list clamps the selection to 0.
        SelectedIndex = Math.Clamp(SelectedIndex, 0, Math.Max(0, rooms.Count - 1));

        if (Pressed(Keyboard.Key.Up))
            SelectedIndex = Math.Max(0, SelectedIndex - 1);
        else if (Pressed(Keyboard.Key.Down))
            SelectedIndex = Math.Clamp(SelectedIndex + 1, 0, Math.Max(0, rooms.Count - 1));

        // When row bounds overlap, the last matching row in RowHits wins.
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left) && Screen is not null)
        {
            var at = Engine.MousePosition;
            foreach (var (bounds, index) in Screen.RowHits)
            {
                if (bounds.Contains(at.X, at.Y))
                    SelectedIndex = index;
            }
        }

        // An else-if chain, so at most one command runs per frame, with Enter checked first.
        if (Pressed(Keyboard.Key.Enter))
            Join("challenger");
        else if (Pressed(Keyboard.Key.M))
            Join("master");
        else if (Pressed(Keyboard.Key.R))
            Client.Refresh();
        else if (Pressed(Keyboard.Key.C))
        {
            CreateError = null;
            Mode = BattlefieldMode.Create;
        }
        else if (Pressed(Keyboard.Key.T))
            _classIndex = (_classIndex + 1) % _classes.Length;
        else if (Pressed(Keyboard.Key.LBracket) && _localScenarios.Count > 0)
            _localScenario = (_localScenario + _localScenarios.Count - 1) % _localScenarios.Count;
        else if (Pressed(Keyboard.Key.RBracket) && _localScenarios.Count > 0)
            _localScenario = (_localScenario + 1) % _localScenarios.Count;
        else if (Pressed(Keyboard.Key.P))
            PlayLocally();
        else if (Pressed(Keyboard.Key.L))
        {
            if (Account.Phase == AccountPhase.SignedIn)
                _accounts.SignOut();
            else
                OpenLogin();
        }
        else if (Pressed(Keyboard.Key.N) && Account.Phase != AccountPhase.SignedIn)
            StartText(TextTarget.GuestName, Account.Identity.DisplayName);
        else if (Pressed(Keyboard.Key.G))
            OneShot = OneShot is null ? _accounts.StartSimpleSession() : null;
        else if (Pressed(Keyboard.Key.Q))
            Engine.Stop();
    }

    private void CreateKeys()
    {
        // A refusal from the directory is shown in the form, under the fields it is about.
        if (Pressed(Keyboard.Key.Escape))
        {
            Mode = BattlefieldMode.Browse;
            return;
        }

        // Changing the scenario can change CreateSlots; chips past the new count keep their values
        // but are not sent.
        if (_localScenarios.Count > 0 && Pressed(Keyboard.Key.Left))
            _createScenario = (_createScenario + _localScenarios.Count - 1) % _localScenarios.Count;
        if (_localScenarios.Count > 0 && Pressed(Keyboard.Key.Right))
            _createScenario = (_createScenario + 1) % _localScenarios.Count;

        for (var seat = 0; seat < CreateSlots; seat++)
        {
            // Num1 to Num4 are consecutive keys, so Num1 + seat picks the key for that seat.
            if (!Pressed(Keyboard.Key.Num1 + seat))
                continue;
            // open > bot > absent > open
            _chips[seat] = (SeatPlanChip)(((int)_chips[seat] + 1) % 3);
            _chipCursor = seat;
            _seatsOverridden = true;
        }

        if (Pressed(Keyboard.Key.B))
        {
            // Wraps from the last class back to the empty entry.
            _chipClasses[_chipCursor] = Next(_classes, _chipClasses[_chipCursor]);
            _seatsOverridden = true;
        }

        if (Pressed(Keyboard.Key.V))
        {
            _chipDifficulties[_chipCursor] = Next(Difficulties, _chipDifficulties[_chipCursor]);
            _seatsOverridden = true;
        }

        if (Pressed(Keyboard.Key.Add))
            CreatePot += PotStep;
        if (Pressed(Keyboard.Key.Subtract))
            CreatePot = Math.Max(0, CreatePot - PotStep);

        // N is checked before Enter, so both in one frame open the name field and skip the create.
        if (Pressed(Keyboard.Key.N))
            StartText(TextTarget.RoomName, CreateRoomName);
        else if (Pressed(Keyboard.Key.Enter))
            CreateRoom();
    }

    private void CreateRoom()
    {
        if (_localScenarios.Count == 0)
        {
            CreateError = "no scenario is built to create a room with";
            return;
        }

        // An unnamed room takes the scenario's name, and the join later looks the room up by that
        // name.
        var name = CreateRoomName.Length > 0 ? CreateRoomName : CreateScenarioName;
        var sent = Client.Create(new BattlefieldCreateRequest
        {
            RoomName = name,
            ScenarioName = CreateScenarioName,
            Pot = CreatePot,
            Seats = _seatsOverridden ? SeatPlan() : null,
        });
        if (!sent)
        {
            // The client's own failure text is shown when there is one.
            CreateError = Client.Failure ?? "the room directory is not connected yet";
            return;
        }

        // The creator takes the Master seat once the directory lists the room with its port.
        CreateError = null;
        // Created marks this join so TryFinishJoin sends the form back on a refusal.
        _joining = (name, "master", true);
        JoiningStatus = $"creating room '{name}'";
        Mode = BattlefieldMode.Joining;
    }

    private void Join(string role)
    {
        var rooms = Client.Rooms;
        if (rooms.Count == 0 || SelectedIndex >= rooms.Count)
        {
            BrowseError = "no room selected";
            return;
        }

        var room = rooms[SelectedIndex];
        BrowseError = null;
        _joining = (room.RoomName, role, false);
        JoiningStatus = $"joining '{room.RoomName}' as {role}";
        Mode = BattlefieldMode.Joining;
        // A room already listed with a port launches in the same frame; otherwise Loop retries
        // each frame.
        TryFinishJoin();
    }

    /// <summary>Launches the pending join once its room is listed with a port; true when it did.</summary>
    private bool TryFinishJoin()
    {
        if (_joining is not { } joining)
            return false;

        // A refused create goes back to the form, which lists why.
        if (joining.Created && Client.LastRefusal.Count > 0)
        {
            _joining = null;
            Mode = BattlefieldMode.Create;
            return false;
        }

        // A room without a port has no match server to reach yet; with duplicate names the first
        // listed one is taken.
        var room = Client.Rooms.FirstOrDefault(r => r.RoomName == joining.RoomName && r.Port > 0);
        if (room is null)
            return false;

        // The one-off identity, when set, replaces the account for this join.
        var identity = OneShot ?? Account.Identity;
        _joining = null;
        // The one-off identity is for this join only.
        OneShot = null;
        Launch(new MatchLaunchPlan
        {
            Host = room.Host.Length > 0 ? room.Host : Client.Host,
            Port = room.Port,
            Role = joining.Role,
            Name = identity.DisplayName,
            ClassId = joining.Role == "challenger" ? ChosenClass : string.Empty,
            GolgufusUserId = identity.TalnodorUserId,
            IdentityKind = identity.Kind,
        });
        return true;
    }

    private void PlayLocally()
    {
        if (LocalScenarioName is not { } name)
        {
            BrowseError = "no local scenario is built";
            return;
        }

        ScenarioDefinition scenario;
        try
        {
            scenario = ScenarioLoader.LoadNamed(name);
        }
        catch (ScenarioFormatException exception)
        {
            BrowseError = exception.Message;
            return;
        }

        // A local match takes the pot set on the create form, 1000 until changed.
        Launch(new MatchLaunchPlan { Role = "master", Scenario = scenario, Pot = CreatePot });
    }

    private void Launch(MatchLaunchPlan plan)
    {
        // The match room replaces this one; coming back builds a fresh browser and link.
        Client.Dispose();
        _rooms.Pending = plan;
        Engine.LoadRoom(MatchRooms.Match);
    }

    private void LoginKeys()
    {
        // A sign-in that finished closes the panel on the next frame.
        if (Account.Phase == AccountPhase.SignedIn)
        {
            LoginOpen = false;
            return;
        }

        if (Pressed(Keyboard.Key.Escape))
        {
            // While a code is being exchanged, Escape cancels it; a second Escape then closes the
            // panel.
            if (Account.Phase == AccountPhase.Exchanging)
                _accounts.CancelSignIn();
            else
                LoginOpen = false;
        }
        else if (Pressed(Keyboard.Key.L) && Account.Phase != AccountPhase.Exchanging)
        {
            StartText(TextTarget.Code, string.Empty);
        }
    }

    private void OpenLogin()
    {
        LoginOpen = true;
        StartText(TextTarget.Code, string.Empty);
    }

    private void StartText(TextTarget target, string initial)
    {
        _text = target;
        TextBuffer = initial;
    }

    /// <summary>Typing into the field in use: letters, digits, space, Backspace; Enter keeps it, Esc drops it.</summary>
    private void ReadText()
    {
        if (Pressed(Keyboard.Key.Escape))
        {
            // Dropping the code field closes the sign-in panel too; the other fields keep their
            // old values.
            if (_text == TextTarget.Code)
                LoginOpen = false;
            _text = TextTarget.None;
            return;
        }

        if (Pressed(Keyboard.Key.Enter))
        {
            // Trimmed first, so a code of only spaces starts no sign-in but still closes the
            // field.
            var text = TextBuffer.Trim();
            switch (_text)
            {
                case TextTarget.Code when text.Length > 0:
                    _accounts.BeginSignIn(text);
                    break;
                case TextTarget.GuestName:
                    // An empty name is refused by the account and the old one stays.
                    _accounts.RenameGuest(text);
                    break;
                case TextTarget.RoomName:
                    CreateRoomName = text;
                    break;
            }

            _text = TextTarget.None;
            return;
        }

        if (Pressed(Keyboard.Key.Backspace) && TextBuffer.Length > 0)
            TextBuffer = TextBuffer[..^1];

        // Shift only changes letters; digits and space are unaffected.
        var shift = Engine.IsKeyDown(Keyboard.Key.LShift) || Engine.IsKeyDown(Keyboard.Key.RShift);
        // SFML numbers the letter keys A to Z consecutively, as it does Num0 to Num9, so the
        // offset from A gives the letter.
        for (var key = Keyboard.Key.A; key <= Keyboard.Key.Z; key++)
        {
            if (Pressed(key))
                TextBuffer += shift ? (char)('A' + (key - Keyboard.Key.A)) : (char)('a' + (key - Keyboard.Key.A));
        }

        for (var key = Keyboard.Key.Num0; key <= Keyboard.Key.Num9; key++)
        {
            if (Pressed(key))
                TextBuffer += (char)('0' + (key - Keyboard.Key.Num0));
        }

        if (Pressed(Keyboard.Key.Space))
            TextBuffer += ' ';
    }

    /// <summary>
    /// Trailing empty parts are dropped: an empty class with difficulty hard gives bot::hard, a
    /// class with no difficulty gives bot:&lt;class&gt;, neither gives bot.
    /// </summary>
    private string[] SeatPlan() => _chips.Take(CreateSlots).Select((chip, seat) => chip switch
    {
        SeatPlanChip.Open => "open",
        SeatPlanChip.Bot => string.Join(':', new[] { "bot", _chipClasses[seat], _chipDifficulties[seat] }.Reverse()
            .SkipWhile(part => part.Length == 0).Reverse()),
        _ => "absent",
    }).ToArray();

    /// <summary>
    /// Loads the whole scenario just to read its challenger slots, capped at the four chip keys.
    /// </summary>
    private static int SlotsOf(string scenario)
    {
        try
        {
            return Math.Min(SeatChipCount, ScenarioLoader.LoadNamed(scenario).Challengers.Slots);
        }
        catch (ScenarioFormatException)
        {
            return SeatChipCount;
        }
    }

    /// <summary>
    /// A value missing from the list gives index -1, so the first entry comes next.
    /// </summary>
    private static string Next(string[] values, string current) =>
        values[(Array.IndexOf(values, current) + 1) % values.Length];

    private bool Pressed(Keyboard.Key key) => Engine.IsKeyPressed(key);
}
