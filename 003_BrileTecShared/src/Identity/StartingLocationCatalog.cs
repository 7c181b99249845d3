namespace BrileTec.Shared.Identity;

/// <summary>Starting-location catalog shared by creation UI and the endpoints so the selected
/// ID cannot diverge. Only approved ids may be committed.</summary>
public static class StartingLocationCatalog
{
    /// <summary>Approved set. An empty wire id, which older clients omit, also
    /// means the default.</summary>
    public static bool IsApproved(string? id) =>
        string.IsNullOrEmpty(id) || id == DefaultId;

    public sealed record Location(string Id, string LabelKey);

    /// <summary>
    /// IsApproved accepts only this id or an empty one, so adding an entry to Approved also needs
    /// IsApproved widened before that id can be committed.
    /// </summary>
    public const string DefaultId = "starter-outpost";

    /// <summary>Ordered for display. Labels are localized client-side, never carried
    /// as text over the wire.</summary>
    public static IReadOnlyList<Location> Approved { get; } = Array.AsReadOnly(new[]
    {
        new Location("starter-outpost", "preparation.starterOutpost"),
    });
}
