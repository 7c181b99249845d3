// Stands in for Hexa.NET.ImGui (Dear ImGui bindings, not served by the package registry): the enums and the flag
// values the BrileTec UI and the simulation host use, numbered as in Dear ImGui.
namespace Hexa.NET.ImGui;

[Flags]
public enum ImDrawFlags
{
    None = 0,
    RoundCornersTopLeft = 1 << 4,
    RoundCornersTopRight = 1 << 5,
    RoundCornersBottomLeft = 1 << 6,
    RoundCornersBottomRight = 1 << 7,
}

[Flags]
public enum ImGuiHoveredFlags
{
    None = 0,
    AllowWhenDisabled = 1 << 10,
}

public enum ImGuiCol
{
    Text = 0,
    WindowBg = 2,
    Border = 5,
}

public enum ImGuiStyleVar
{
    WindowPadding = 2,
    WindowRounding = 3,
    WindowBorderSize = 4,
}

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1 << 0,
    NoResize = 1 << 1,
    NoMove = 1 << 2,
    NoScrollbar = 1 << 3,
    NoCollapse = 1 << 5,
    AlwaysAutoResize = 1 << 6,
    NoSavedSettings = 1 << 8,
    NoMouseInputs = 1 << 9,
    NoNavInputs = 1 << 16,
    NoNavFocus = 1 << 17,
}

public enum ImGuiCond
{
    None = 0,
    Always = 1 << 0,
}
