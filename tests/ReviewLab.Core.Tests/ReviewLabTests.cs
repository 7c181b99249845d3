/*
 * Tests LabSession's select, begin, complete and feedback sequence, and validation of a JSON
 * scenario against a game's declared capabilities. Begin is accepted only for the selected
 * subject's revision and content hash, and feedback only after a Complete that reports no failure.
 * A scenario must match the build and content hashes and use only allowed setup operations with
 * in-range arguments.
 */
using System.Text.Json;
using ReviewLab.Core;
using ReviewLab.Core.Scenarios;

namespace ReviewLab.Core.Tests;

public class ReviewLabTests
{
    /// <summary>
    /// Both values are 64 characters, and Content is uppercase so the tests can show that hash
    /// comparison ignores case.
    /// </summary>
    private static readonly string Build = new('a', 64), Content = new('B', 64);

    [Fact]
    public void SessionRecordsFeedbackForTheDisplayedSubject()
    {
        var lab = new LabDefinition("lab-1", Build, [new("intro", "r1", Content), new("boss", "r7", new string('c', 64))]);
        var session = new LabSession(lab);
        // Index 1 selects the second subject, boss at r7.
        session.Select(1);
        // A revision other than the selected subject's is refused.
        Assert.Throws<InvalidOperationException>(() => session.Begin("r6", new string('c', 64)));
        // The uppercase hash is accepted for the lowercase one the lab holds.
        session.Begin("r7", new string('C', 64));
        // Feedback before Complete is refused.
        Assert.Throws<InvalidOperationException>(() => session.CreateFeedback("accept", null));
        session.Complete();

        var feedback = session.CreateFeedback("needs-changes", "door clips");
        Assert.Equal(("lab-1", "boss", "r7", "needs-changes"), (feedback.LabId, feedback.SubjectId, feedback.Revision, feedback.Decision));
        // A completed run can produce more than one feedback.
        Assert.Equal("accept", session.CreateFeedback("accept", null).Decision);
        // Only known decision words are accepted.
        Assert.Throws<ArgumentException>(() => session.CreateFeedback("maybe", null));

        session.Begin("r7", new string('c', 64));
        // A completion carrying failure text blocks feedback for that run.
        session.Complete("crashed");
        Assert.Throws<InvalidOperationException>(() => session.CreateFeedback("accept", null));
    }

    [Fact]
    public void ScenarioValidatesAgainstTheLoadedGame()
    {
        var capabilities = new ScenarioCapabilities("arena", Build, Content, new HashSet<string> { "combat" },
            new HashSet<string> { "spawn.enemy", "human.inspect" }, new HashSet<string> { "enemy.count" },
            new Dictionary<string, IReadOnlyList<ScenarioParameter>> { ["spawn.enemy"] = [new("count", "integer", true, 1, 10)] });
        // The content hash is lowercased in the JSON while the capabilities keep uppercase, so
        // validation must compare hashes ignoring case.
        var json = $$"""
            {"id":"wave-1","gameId":"arena","title":"First wave","buildSha256":"{{Build}}","contentSha256":"{{Content.ToLowerInvariant()}}",
             "requiredCapabilities":["combat"],"setup":[{"operation":"spawn.enemy","arguments":{"count":3} }],
             "checks":[{"observation":"enemy.count","comparison":"at-least","expected":3}]}
            """;
        var scenario = JsonSerializer.Deserialize<ScenarioDefinition>(json, ScenarioProtocol.Json)!;
        scenario.Validate(capabilities);

        // A malformed build hash is refused.
        Assert.Throws<InvalidDataException>(() => (scenario with { BuildSha256 = "abc" }).Validate(capabilities));
        // human.inspect is refused as a setup step even though it is in the capabilities'
        // operation set.
        Assert.Throws<InvalidDataException>(() => (scenario with { Setup = [new() { Operation = "human.inspect" }] }).Validate(capabilities));
        // count 30 is outside the declared range of 1 to 10.
        Assert.Throws<InvalidDataException>(() => (scenario with { Setup = [new() { Operation = "spawn.enemy", Arguments = new() { ["count"] = 30 } }] }).Validate(capabilities));
    }
}
