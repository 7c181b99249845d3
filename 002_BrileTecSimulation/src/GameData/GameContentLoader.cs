namespace BrileTec.Simulation.GameData;

using System;
using System.IO;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;

/// <summary>
/// Loads a content directory into the process-wide catalog and item table and applies its
/// gameplay tuning. A missing table keeps its defaults; a directory that does not load or
/// validate changes nothing.
/// </summary>
public static class GameContentLoader
{
    /// <summary>The "GameData" folder next to the running program.</summary>
    public static string DefaultContentDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "GameData");

    /// <summary>
    /// On success <paramref name="sourcePath"/> is the full path of the directory loaded; on
    /// failure it carries the reason. A blank directory means <see cref="DefaultContentDirectory"/>.
    /// </summary>
    public static bool TryLoadPhase1Content(string? dataDirectory, out string sourcePath)
    {
        var directory = string.IsNullOrWhiteSpace(dataDirectory)
            ? DefaultContentDirectory
            : Path.GetFullPath(dataDirectory);
        if (!GameDataCatalog.Shared.TryLoadFromDirectory(directory, ItemTemplateDatabase.Shared, out var error))
        {
            sourcePath = error;
            return false;
        }

        GameplayTuningApplier.Apply(GameDataCatalog.Shared);
        sourcePath = directory;
        return true;
    }
}
