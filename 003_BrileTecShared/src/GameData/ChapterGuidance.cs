namespace BrileTec.Shared.GameData;

/// <summary>An orientation note for ongoing build work. The arguments are authored
/// in the catalog, not translated at read: the server serves one note to players
/// with different client languages, and construction is server-authoritative, so a
/// client-side lookup would show one player text about decisions made by another
/// player's client. Fallback is English.</summary>
public sealed record ChapterGuidance(string Id, string English, string Turkish, string French)
{
    public string Text(string? language)
    {
        // Only the part before the first hyphen counts, so "fr-CA" selects French. The match is
        // case-sensitive, so "FR" falls back to English, and a null language also gives English.
        var code = language?.Split('-')[0];
        return code switch
        {
            "tr" => Turkish,
            "fr" => French,
            _ => English,
        };
    }
}
