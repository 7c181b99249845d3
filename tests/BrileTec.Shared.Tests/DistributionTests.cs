/*
 * Builds a temporary state folder and one legacy folder, then checks what migration does with
 * them. A file missing from state is copied over, and the state's own copy of a conflicting file
 * stays in place. The legacy copy of that file is parked in a timestamped folder, and a second
 * planning pass finds nothing left to do.
 */
using BrileTec.Shared.Distribution;

namespace BrileTec.Shared.Tests;

public class DistributionTests
{
    [Fact]
    public void MigrationCopiesLegacyFilesParksConflictsAndRunsOnce()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var state = Directory.CreateDirectory(Path.Combine(root, "state")).FullName;
        var legacy = Directory.CreateDirectory(Path.Combine(root, "old")).FullName;
        File.WriteAllText(Path.Combine(legacy, ClientStateFiles.GuestProfile), "legacy guest");
        File.WriteAllText(Path.Combine(legacy, ClientStateFiles.ClientSettings), "legacy settings");
        File.WriteAllText(Path.Combine(state, ClientStateFiles.ClientSettings), "current settings");
        var now = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // The legacy source is labelled "old exe". The parked folder name turns this into
        // "old-exe" and appends the planning time as yyyyMMdd-HHmmss.
        var steps = ClientStateMigration.Plan(state, [("old exe", legacy)], now);

        // Two applied steps are expected, one for each legacy file: the guest profile copied and
        // the conflicting settings parked.
        Assert.Equal(2, ClientStateMigration.Apply(steps));
        Assert.Equal("legacy guest", File.ReadAllText(Path.Combine(state, ClientStateFiles.GuestProfile)));
        Assert.Equal("current settings", File.ReadAllText(Path.Combine(state, ClientStateFiles.ClientSettings)));
        Assert.Equal("legacy settings", File.ReadAllText(
            Path.Combine(state, ClientStateMigration.ParkingFolderName, "old-exe-20240102-030405", ClientStateFiles.ClientSettings)));
        // An hour later the same legacy source yields an empty plan, so an applied migration is
        // not repeated.
        Assert.Empty(ClientStateMigration.Plan(state, [("old exe", legacy)], now.AddHours(1)));
    }
}
