// Stands in for Stride (Stride.Shaders): shader sources handed to the shader compiler.
namespace Stride.Shaders;

public abstract class ShaderSource
{
}

/// <summary>A shader class given by name and its source text.</summary>
public sealed class ShaderClassString : ShaderSource
{
    public ShaderClassString(string className, string shaderSourceCode)
    {
        ClassName = className;
        ShaderSourceCode = shaderSourceCode;
    }

    public string ClassName { get; }
    public string ShaderSourceCode { get; }
}
