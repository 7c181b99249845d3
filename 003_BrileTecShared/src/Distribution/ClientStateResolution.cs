namespace BrileTec.Shared.Distribution;
/// <summary>The resolved state directory and the rule that chose it.</summary>
public sealed record ClientStateResolution(string Directory, ClientStateSource Source);
