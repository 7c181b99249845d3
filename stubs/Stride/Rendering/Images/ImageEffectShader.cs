// Stands in for Stride (Stride.Rendering.Images): a full-screen effect pass with its parameters. It draws nothing.
using Stride.Graphics;

namespace Stride.Rendering.Images;

public class ImageEffectShader : IDisposable
{
    public ImageEffectShader(string effectName)
    {
        EffectName = effectName ?? throw new ArgumentNullException(nameof(effectName));
    }

    public string EffectName { get; }
    public ParameterCollection Parameters { get; } = new();

    public void SetInput(int slot, Texture texture) => ArgumentNullException.ThrowIfNull(texture);

    public void SetOutput(Texture view) => ArgumentNullException.ThrowIfNull(view);

    public void Draw(RenderDrawContext context) => ArgumentNullException.ThrowIfNull(context);

    public void Dispose()
    {
    }
}
