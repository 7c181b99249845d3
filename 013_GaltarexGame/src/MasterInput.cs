/*
 * Turns the master's keyboard and mouse into calls on an IMasterVerbs, reading match state through
 * an IMatchView. Each Loop first writes the mouse's world position into the view's Cursor, so
 * trigger placement and unit picks in the same frame use it. It then handles the lobby start key,
 * the creator trigger keys, possess and release clicks and, while a unit is possessed, steering
 * and attacks. Unit lookups read the view's latest snapshot, and 0 stands for "no unit"
 * throughout.
 */
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// The master's keyboard and mouse, and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// Steering is sent on change, so a held key is one packet and a
/// released one a zero.
/// </para>
/// <para>
/// Click semantics: left-click possesses the nearest unit to the
/// cursor, within range; right-click releases. An empty click emits
/// nothing and only shows a local rejection line.
/// </para>
/// </remarks>
public sealed class MasterInput : GolgedarEngine.GameObject
{
    private readonly IMatchView _view;
    private readonly IMasterVerbs _verbs;
    private readonly RemoteMatchDirector? _remote;
    /// <summary>
    /// Last steering direction handed to Steer. It starts at (0, 0), so a newly possessed unit gets
    /// no Steer call until a movement key changes the direction.
    /// </summary>
    private (float, float) _steerSent;

    public MasterInput(IMatchView view, IMasterVerbs verbs)
        : base(tag: "")
    {
        _view = view;
        _verbs = verbs;
        // Non-null only when the verbs object is a RemoteMatchDirector; it is used only for the
        // lobby Enter key.
        _remote = verbs as RemoteMatchDirector;
        Depth = -900;
    }

    public override void Loop()
    {
        _view.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        // Checked before the IsFinished return. Enter starts the match only when the remote client
        // is in the lobby and holds the master seat.
        if (_remote is { InLobby: true, IsMasterSeat: true } && Engine.IsKeyPressed(SFML.Window.Keyboard.Key.Enter))
            _remote.SendStartMatch();

        if (_view.IsFinished)
            return;

        // Creator triggers — slot i ↔ Num{1+i}.
        var slots = _view.CreatorSlots;
        // Only the first three creator slots get keys. Slots beyond index 2 cannot be fired from
        // here.
        for (int i = 0; i < slots.Count && i < 3; i++)
        {
            var key = i switch
            {
                0 => SFML.Window.Keyboard.Key.Num1,
                1 => SFML.Window.Keyboard.Key.Num2,
                _ => SFML.Window.Keyboard.Key.Num3,
            };
            if (Engine.IsKeyPressed(key))
                _verbs.FireTrigger(i, _view.Cursor.X, _view.Cursor.Z);
        }

        // Possess / release.
        if (Engine.IsMouseButtonPressed(SFML.Window.Mouse.Button.Left) && !CursorIsOverHud())
        {
            // With a 4 m radius, NearestAgent compares squared distances against 16.
            var entityId = NearestAgent(
                SimMatchWorld.MasterTeam,
                _view.Cursor.X,
                _view.Cursor.Z,
                maxMetres: PossessPickRadiusMetres);

            // NearestAgent returns 0 when no live master unit qualifies. The rejection line is
            // then set locally and no verb is called.
            if (entityId == 0)
                _view.LastRejection = "no unit under the cursor";
            else
                _verbs.Possess(entityId);
        }
        else if (Engine.IsMouseButtonPressed(SFML.Window.Mouse.Button.Right))
        {
            // Only left-click checks the HUD rectangle, so right-click releases even over the
            // panel. If both buttons are pressed in one frame, left wins.
            _verbs.Release();
        }

        if (_view.PossessedEntityId != 0)
        {
            SteerPossessed();
        }
        else
        {
            // Clearing the last sent direction means the next possession starts again from (0, 0).
            _steerSent = default;
        }
    }

    public override void Draw()
    {
    }

    private void SteerPossessed()
    {
        // Opposite keys cancel. D alone gives 1, A alone gives -1, and both together give 0.
        var steerX = (Engine.IsKeyDown(SFML.Window.Keyboard.Key.D) ? 1f : 0f)
                   - (Engine.IsKeyDown(SFML.Window.Keyboard.Key.A) ? 1f : 0f);
        // W gives -1 and S gives +1 on Z.
        var steerZ = (Engine.IsKeyDown(SFML.Window.Keyboard.Key.S) ? 1f : 0f)
                   - (Engine.IsKeyDown(SFML.Window.Keyboard.Key.W) ? 1f : 0f);

        // For example, holding W sends (0, -1) once, and releasing it sends (0, 0) once.
        if (steerX != _steerSent.Item1 || steerZ != _steerSent.Item2)
        {
            _steerSent = (steerX, steerZ);
            _verbs.Steer(steerX, steerZ);
        }

        if (Engine.IsKeyPressed(SFML.Window.Keyboard.Key.Space))
        {
            // The search has no radius, so Space strikes the nearest live challenger wherever it
            // is. Nothing is sent if there is none.
            var target = NearestChallengerToPossessed();
            if (target != 0)
                _verbs.AttackNow(target);
        }
    }

    private int NearestChallengerToPossessed()
    {
        var snap = _view.Snapshot;
        if (snap is null)
            return 0;

        // Finds the possessed unit's position in the snapshot. If it is absent, the method returns
        // 0.
        foreach (var agent in snap.Agents)
        {
            if (agent.EntityId != _view.PossessedEntityId)
                continue;
            return NearestAgent(SimMatchWorld.ChallengerTeam, agent.X, agent.Z);
        }

        return 0;
    }

    private int NearestAgent(int teamId, float x, float z, float maxMetres = 0f)
    {
        var snap = _view.Snapshot;
        if (snap is null)
            return 0;

        var best = 0;
        // A maxMetres of 0 means no limit. Because the test below is a strict <, a unit exactly 4
        // m away (sq 16) is not picked.
        var bestSq = maxMetres > 0f ? maxMetres * maxMetres : float.MaxValue;
        foreach (var agent in snap.Agents)
        {
            if (!agent.IsAlive || agent.TeamId != teamId)
                continue;
            // Agents for which Arena.Contains(x, z, 6f) is false are skipped entirely.
            if (!_view.Arena.Contains(agent.X, agent.Z, 6f))
                continue;
            var dx = agent.X - x;
            var dz = agent.Z - z;
            var sq = dx * dx + dz * dz;
            // On equal distances the agent listed first in the snapshot is kept.
            if (sq < bestSq)
            {
                bestSq = sq;
                best = agent.EntityId;
            }
        }
        return best;
    }

    private bool CursorIsOverHud()
    {
        // Uses the screen-space mouse position, not the world one. The bounds are inclusive, so x
        // runs from 12 to 372 and y from 12 to 176.
        var at = Engine.MousePosition;
        return at.X >= HudPanelLeft
            && at.X <= HudPanelLeft + HudPanelWidth
            && at.Y >= HudPanelTop
            && at.Y <= HudPanelTop + HudPanelHeight;
    }

    private const float HudPanelLeft = 12f;
    private const float HudPanelTop = 12f;
    private const float HudPanelWidth = 360f;
    private const float HudPanelHeight = 164f;
    private const float PossessPickRadiusMetres = 4f;
}
