using Galtarex.Net;
using GameObject = GolgedarEngine.GameObject;

namespace Galtarex.Game;

/// <summary>
/// Draws live traps and the trap-cast ghost at the cursor.
///
/// A trap without a telegraph draws as a faint ring.
///
/// A telegraphed trap is a ring at its trigger radius (32 px/m, matching units
/// and the attack previews). While arming it is amber and swollen beyond its
/// radius, shrinking back as the charge completes; once armed it is red, filled
/// and drawn at its full radius. The ghost shows the selected trap's placement
/// radius at the cursor.
/// </summary>
public sealed class TrapLayer : GameObject
{
    private static readonly SFML.Graphics.Color ArmingColor =
        new(255, 196, 96, 150);   // winding up: amber

    private static readonly SFML.Graphics.Color ArmedColor =
        new(255, 96, 84, 190);    // armed: red

    private static readonly SFML.Graphics.Color HiddenColor =
        new(140, 110, 200, 110);  // hidden plant: faint

    private static readonly SFML.Graphics.Color GhostColor =
        new(160, 200, 255, 90);   // placement preview at the aim point

    private readonly IMatchView _view;
    private readonly SFML.Graphics.CircleShape _ring = new(1f);

    public TrapLayer(IMatchView view)
    {
        _view = view;
        Depth = 500; // presentation layer: world primitives
    }

    public override void Draw()
    {
        int tick = _view.CurrentTick;

        foreach (TrapView trap in _view.Traps)
        {
            // A trap counts as armed from ArmedAtTick itself onward, so the tick it arms on
            // already draws red and filled.
            bool armed = tick >= trap.ArmedAtTick;
            // Telegraph is checked first: an untelegraphed trap stays faint whether or not it has
            // armed, though it still swells and fills by the same rules.
            SFML.Graphics.Color ringColor = !trap.Telegraph
                ? HiddenColor
                : armed ? ArmedColor : ArmingColor;

            // Until armed the ring is swollen by up to 140% of its radius,
            // shrinking to the true radius as the charge completes. The player
            // reads "how long do I have" off the swell; after arming the full
            // radius is the real zone.
            float armingFraction = System.Math.Clamp(
                System.Math.Max(0, trap.ArmedAtTick - tick) / 50f,
                0f,
                1f);
            // With 50 or more ticks left the ring draws at 2.4 times its radius; with 25 left, 1.7
            // times; armed, exactly the radius.
            float displayRadius = armed
                ? trap.RadiusMeters
                : trap.RadiusMeters * (1f + 1.4f * armingFraction);
            DrawRing(trap.X, trap.Z, displayRadius, ringColor, filled: armed);
        }

        // The ghost is hidden once the match is finished or when no trap is selected (a ghost
        // radius of zero or less).
        if (!_view.IsFinished && _view.TrapGhostRadius > 0f)
        {
            var (x, z) = _view.Cursor;
            DrawRing(x, z, _view.TrapGhostRadius, GhostColor, filled: false);
        }
    }

    private void DrawRing(float worldX, float worldZ, float radiusMetres,
        SFML.Graphics.Color color, bool filled)
    {
        float pixels = WorldView.ToPixels(radiusMetres);
        SFML.System.Vector2f position = WorldView.ToScreen(worldX, worldZ);

        _ring.Radius = pixels;
        // Centring the origin on the radius keeps the ring on the trap's position as the radius
        // changes every frame.
        _ring.Origin = new SFML.System.Vector2f(pixels, pixels);
        _ring.Position = position;
        // The armed fill reuses the colour's RGB at a fixed alpha of 70, so the outline stays
        // stronger than the interior.
        _ring.FillColor = filled
            ? new SFML.Graphics.Color(color.R, color.G, color.B, 70)
            : SFML.Graphics.Color.Transparent;
        _ring.OutlineThickness = 2f;
        _ring.OutlineColor = color;

        Engine.Target.Draw(_ring);
    }
}
