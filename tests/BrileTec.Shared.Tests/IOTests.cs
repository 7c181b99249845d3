/*
 * Checks the settings file transaction. An atomic write made while Acquire's handle is held
 * replaces the content and leaves only the target file behind. A three-way merge keeps other
 * writers' changes while applying the requester's.
 */
using System.Text.Json.Nodes;
using BrileTec.Shared.IO;

namespace BrileTec.Shared.Tests;

public class IOTests
{
    [Fact]
    public void WriteAtomicReplacesTheFileAndLeavesNoTemporary()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(directory, "client.settings.json");
        File.WriteAllText(path, "{\"volume\":1}");

        using (SettingsFileTransaction.Acquire(path))
            SettingsFileTransaction.WriteAtomic(path, "{\"volume\":0.5}");

        Assert.Equal(0.5, JsonNode.Parse(File.ReadAllText(path))!["volume"]!.GetValue<double>());
        // A single file in the directory shows that no other file, temporary or otherwise, remains
        // after the write and the handle's disposal.
        Assert.Single(Directory.GetFiles(directory));
    }

    [Fact]
    public void MergeAppliesOnlyTheKeysTheRequesterChanged()
    {
        var baseline = JsonNode.Parse("{\"a\":1,\"b\":1,\"pane\":{\"x\":1,\"y\":1}}")!.AsObject();
        var current = JsonNode.Parse("{\"a\":2,\"b\":1,\"pane\":{\"x\":1,\"y\":5}}")!.AsObject();
        var requested = JsonNode.Parse("{\"a\":1,\"b\":3,\"pane\":{\"x\":4,\"y\":1}}")!.AsObject();

        // A key is taken from requested only where it differs from baseline. Key a changed only in
        // current, so its 2 stays; b and pane.x changed only in requested, so 3 and 4 win. pane.y
        // keeps current's 5, which shows that nested objects merge key by key.
        var merged = SettingsFileTransaction.Merge(current, requested, baseline);

        Assert.Equal("{\"a\":2,\"b\":3,\"pane\":{\"x\":4,\"y\":5}}", merged.ToJsonString());
    }
}
