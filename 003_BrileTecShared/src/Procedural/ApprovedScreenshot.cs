namespace BrileTec.Shared.Procedural;

/// <summary>
/// A designer-approved source screenshot paired with the SHA-256 of the raw capture CSV it was
/// rendered from.
/// <param name="Capture">Terrain-relative path of the raw capture CSV.</param>
/// <param name="Sha256">Lowercase hex SHA-256 of the capture's raw bytes — the integrity pin.</param>
/// </summary>
public sealed record ApprovedScreenshot(string Capture, string? Sha256 = null);
