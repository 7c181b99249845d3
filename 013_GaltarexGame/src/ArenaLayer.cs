using GameObject = GolgedarEngine.GameObject;

namespace Galtarex.Game;

/// <summary>
/// The ground beneath every other layer: the arena's floor rectangle and the layout's walls, at
/// the same 32 px/m as the unit and trap layers.
/// </summary>
public sealed class ArenaLayer : GameObject
{
    private static readonly SFML.Graphics.Color FloorColor = new(26, 32, 40);
    private static readonly SFML.Graphics.Color EdgeColor = new(70, 110, 150, 190);
    private static readonly SFML.Graphics.Color WallColor = new(92, 100, 116);

    private readonly IMatchView _view;
    private readonly SFML.Graphics.RectangleShape _rect = new();

    public ArenaLayer(IMatchView view)
    {
        _view = view;
        Depth = 1000; // the deepest layer: drawn first, covered by traps and units
    }

    public override void Draw()
    {
        SFML.Graphics.FloatRect floor = WorldView.ArenaRect(_view.Arena);
        _rect.Position = new SFML.System.Vector2f(floor.Left, floor.Top);
        _rect.Size = new SFML.System.Vector2f(floor.Width, floor.Height);
        _rect.FillColor = FloorColor;
        _rect.OutlineColor = EdgeColor;
        _rect.OutlineThickness = 2f;
        Engine.Target.Draw(_rect);

        // The layout arrives with the first snapshot; until then only the floor shows.
        if (_view.ArenaLayout is not { } layout)
        {
            return;
        }

        _rect.FillColor = WallColor;
        _rect.OutlineThickness = 0f;
        foreach (var wall in layout.Walls)
        {
            // A wall is a box on the ground plane: its footprint is its X and Z extent.
            _rect.Position = WorldView.ToScreen(wall.Center.X - wall.Size.X * 0.5f, wall.Center.Z - wall.Size.Z * 0.5f);
            _rect.Size = new SFML.System.Vector2f(WorldView.ToPixels(wall.Size.X), WorldView.ToPixels(wall.Size.Z));
            Engine.Target.Draw(_rect);
        }
    }
}
