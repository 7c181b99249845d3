// Stands in for Stride (Stride.Engine.Design): the mode a scene instance runs in.
namespace Stride.Engine.Design;

[Flags]
public enum ExecutionMode
{
    Runtime = 1,
}
