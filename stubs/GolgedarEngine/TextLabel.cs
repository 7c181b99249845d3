// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): fonts and text labels. A
// font is loaded from the game's content folder and must be there; a label draws onto the screen-space layer of
// the engine whose frame is running.
using SFML.Graphics;
using SFML.System;

namespace GolgedarEngine;

public sealed class FontAsset
{
    /// <summary>
    /// A relative name is looked up in <c>content/</c> beside the program; a missing file throws, as a font that
    /// cannot load would.
    /// </summary>
    public FontAsset(string fileName)
    {
        Path = System.IO.Path.IsPathRooted(fileName)
            ? fileName
            : System.IO.Path.Combine(AppContext.BaseDirectory, "content", fileName);
        if (!File.Exists(Path))
            throw new FileNotFoundException($"Font '{fileName}' not found.", Path);
    }

    public string Path { get; }
}

public sealed class TextLabel
{
    public TextLabel(FontAsset font, uint size)
    {
        Font = font ?? throw new ArgumentNullException(nameof(font));
        Size = size;
    }

    public FontAsset Font { get; }
    public uint Size { get; }
    public string Value { get; set; } = string.Empty;
    public Vector2f Position { get; set; }
    public Color Color { get; set; } = Color.White;
    public Color OutlineColor { get; set; }
    public float OutlineThickness { get; set; }

    public void Draw() => Engine.Running.Window.Keep(new DrawnText(Value, Position, Size, Color));
}
