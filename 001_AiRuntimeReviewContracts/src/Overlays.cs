/*
 * Defines string constants that name runtime capture modes, plus one dotted command-kind
 * identifier.
 */
namespace AiRuntimeReview.Contracts;

/// <summary>
/// Each mode value is lowercase and hyphenated; ordinary C# string equality against them is
/// case-sensitive.
/// </summary>
public static class RuntimeCaptureModes {
	public const string Desktop = "desktop";
	public const string ActiveWindow = "active-window";
	public const string Region = "region";
	public const string WindowPack = "window-pack";
	public const string Window = "window";
	public const string Canvas = "canvas";
	public const string WindowSelf = "window-self";
}

public static class RuntimeCommandKinds {
	/// <summary>
	/// Kind names use a dotted prefix form, unlike the capture mode names above.
	/// </summary>
	public const string WindowSelfSnapshot = "window.self-snapshot";
}
