using System;
using System.Linq;
using GolgedarEngine;
using SFML.System;
using SFML.Window;
using Galtarex.Net;
using Mouse = SFML.Window.Mouse;

namespace Galtarex.Game;

/// <summary>
/// Reads the keyboard + cursor each frame and hands it to the connected challenger link
/// (<see cref="RemoteMatchDirector.SendChallengerInput"/>), throttled to changes.
/// </summary>
public sealed class ChallengerInputReader : GameObject
{
    private readonly RemoteMatchDirector _director;
    private bool _wasIdle = true;

    public ChallengerInputReader(RemoteMatchDirector director) : base("")
    {
        _director = director;
        Depth = -900;
    }

    public override void Loop()
    {
        // The cursor in world units, used to aim casts.
        _director.Cursor = WorldView.ToWorld(Engine.MouseWorldPosition);

        if (!_director.IsJoined || _director.IsFinished) return; // a watcher, or after the result

        // D minus A and S minus W give -1, 0 or 1 on each axis; pressing both keys on an axis
        // cancels to 0.
        var move = (Engine.IsKeyDown(Keyboard.Key.D) ? 1f : 0f) - (Engine.IsKeyDown(Keyboard.Key.A) ? 1f : 0f);
        var strafe = (Engine.IsKeyDown(Keyboard.Key.S) ? 1f : 0f) - (Engine.IsKeyDown(Keyboard.Key.W) ? 1f : 0f);
        var flags = ChallengerInputFlags.None;
        if (Engine.IsKeyDown(Keyboard.Key.LShift) || Engine.IsKeyDown(Keyboard.Key.RShift))
            flags |= ChallengerInputFlags.Sprint;
        // Space and the skill keys are edge-triggered, so holding them fires once per press while
        // movement and sprint are held states.
        if (Engine.IsKeyPressed(Keyboard.Key.Space))
            flags |= ChallengerInputFlags.Jump;
        var aimX = 0f;
        var aimY = 0f;
        if (Engine.IsMouseButtonPressed(Mouse.Button.Left))
        {
            var pawn = _director.Snapshot?.Players.FirstOrDefault(p => p.PlayerId == _director.SeatId);
            // Players are structs: a miss comes back as the default one, whose id is not this seat's.
            if (pawn is { } found && found.PlayerId == _director.SeatId)
            {
                var dx = _director.Cursor.X - found.X;
                var dy = _director.Cursor.Z - found.Y;
                var length = MathF.Sqrt((dx * dx) + (dy * dy));
                // A cursor directly on the pawn gives no direction, so no attack is sent
                // rather than dividing by zero.
                if (length > 0.001f)
                {
                    aimX = dx / length;
                    aimY = dy / length;
                    flags |= ChallengerInputFlags.AttackCommand;
                }
            }
        }

        // Number keys 1-4 cast the skill in that slot at the cursor.
        for (var slot = 0; slot < WirePayloads.SkillSlots; slot++)
        {
            // This relies on Num1 to Num4 being consecutive in the key enum, so slot 0 maps to
            // Num1.
            var key = Keyboard.Key.Num1 + slot;
            if (Engine.IsKeyPressed(key))
                _director.SendCastSkill(slot, _director.Cursor.X, _director.Cursor.Z);
        }

        // Don't spam an unchanged idle state — but always send a change, including a key
        // being released.
        var idle = move == 0f && strafe == 0f && flags == ChallengerInputFlags.None;
        // The first idle frame after any activity is still sent, so the server sees keys released;
        // only the repeats after it are skipped.
        if (idle && _wasIdle) return;
        _wasIdle = idle;

        _director.SendChallengerInput(move, strafe, flags, aimX, aimY);
    }

    public override void Draw() { }
}
