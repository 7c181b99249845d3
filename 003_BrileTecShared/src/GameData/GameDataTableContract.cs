namespace BrileTec.Shared.GameData;

/// <summary>
/// One content table of the package contract: its key, file (relative to the content directory),
/// the JSON id field of its rows and the manifest field that records its row count.
/// </summary>
public sealed record GameDataTableContract(string Key, string FileName, string IdField, string CountField);
