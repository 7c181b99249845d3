/*
 * Holds display toggles for a capture, which Resolve overrides according to the chosen profile
 * preset.
 */
namespace CaptureDirector.Core;

public sealed record Presentation
{
    public PresentationProfile Profile { get; init; } = PresentationProfile.Native;
    public bool Hud { get; init; } = true;
    public bool WorldLabels { get; init; } = true;
    public bool Notifications { get; init; } = true;
    public bool Cursor { get; init; }
    public string[] Windows { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Clean turns every toggle off and clears Windows; Cinematic forces Hud, WorldLabels and
    /// Notifications on, keeping Cursor and Windows; other profiles, Native included, return this
    /// same instance.
    /// </summary>
    public Presentation Resolve() =>
        Profile switch
        {
            PresentationProfile.Clean => this with
            {
                Hud = false,
                WorldLabels = false,
                Notifications = false,
                Cursor = false,
                Windows = Array.Empty<string>(),
            },
            PresentationProfile.Cinematic => this with
            {
                Hud = true,
                WorldLabels = true,
                Notifications = true,
            },
            _ => this,
        };
}
