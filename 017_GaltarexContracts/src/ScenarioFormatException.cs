namespace Galtarex.Contracts;

/// <summary>A scenario file that cannot be read, or that names what it does not define.</summary>
public sealed class ScenarioFormatException : FormatException
{
    public ScenarioFormatException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
