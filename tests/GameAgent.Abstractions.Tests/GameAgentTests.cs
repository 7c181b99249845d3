/*
 * Covers four helpers with small fixed inputs whose results are traced in the comments:
 * conversation name matching, combat strategy bounding, the resident simulation clock, and memory
 * document operations with transfer.
 */
using GameAgent.Abstractions;

namespace GameAgent.Abstractions.Tests;

public class GameAgentTests
{
    [Fact]
    public void NamesMatchExactlyThenByClosestTypo()
    {
        ConversationRecipient[] people = [new("a", 1, "Bob", 0), new("b", 2, "Boo", 0), new("c", 3, "Marianne", 0), new("d", 4, "Ｍａｒｉａｎｎｅ  Two", 0)];
        // Normalize trims, drops a leading @, folds full-width letters to ASCII, uppercases, and
        // collapses inner spaces.
        Assert.Equal("MARIANNE TWO", ConversationNames.Normalize("  @Ｍａｒｉａｎｎｅ   two "));
        // An exact name wins alone: @boo returns only Boo, not the near Bob.
        Assert.Equal([2], ConversationNames.Match("@boo", people).Select(r => r.EntityId));
        // With no exact name, bo returns both Bob and Boo, each one edit away.
        Assert.Equal([1, 2], ConversationNames.Match("bo", people).Select(r => r.EntityId));
        // A swapped pair of letters still finds Marianne, and the full-width Marianne Two is not
        // returned.
        Assert.Equal([3], ConversationNames.Match("marianen", people).Select(r => r.EntityId));
        Assert.Empty(ConversationNames.Match("Alice", people));
        Assert.Empty(ConversationNames.Match("  ", people));
    }

    [Fact]
    public void StrategyBoundedClampsAndReplacesNonFinite()
    {
        // Retreat 0.9 is clamped to 0.7, distance 0 is raised to 1, and NaN aggression becomes
        // 0.5. In the skills, the negative entry and the repeated 5 are dropped, leaving 5 then 7.
        var bounded = new CombatStrategy { RetreatHealthRatio = 0.9f, PreferredDistance = 0, Aggression = float.NaN, PreferredSkills = [5, -1, 5, 7] }.Bounded();
        Assert.Equal((0.7f, 1f, 0.5f), (bounded.RetreatHealthRatio, bounded.PreferredDistance, bounded.Aggression));
        Assert.Equal([5, 7], bounded.PreferredSkills);
    }

    [Fact]
    public void ClockInitializesOnceAndAdvancesByCaptures()
    {
        var state = new ResidentState { ActiveSeconds = 12.5, Activity = ResidentActivity.Rest };
        // 12.5 active seconds at 50 ticks per second give 625 ticks; 2 rest minutes at 50 give
        // 6000 ticks for RestUntilTick.
        ResidentSimulationClock.Initialize(state, 50, restMinutes: 2);
        Assert.Equal((625L, 6000L), (state.ActiveTicks, state.RestUntilTick!.Value));
        // The first Advance only records the capture at 100 and returns 0; the next, at 130,
        // returns the 30 ticks since.
        Assert.Equal(0, state.Clock.Advance(100, 50));
        Assert.Equal(30, state.Clock.Advance(130, 50));
        Assert.Equal(30, state.Clock.ElapsedTicks);
        // A capture that goes back in time, or one with a changed tick rate, throws.
        Assert.Throws<InvalidOperationException>(() => state.Clock.Advance(120, 50));
        Assert.Throws<InvalidOperationException>(() => state.Clock.Advance(140, 60));
    }

    [Fact]
    public void MemoryRemembersRefusesStaleAndTransfers()
    {
        var empty = new AgentMemoryDocument(0, 0);
        // Remember at expected revision 0 is applied and moves the revision to 1; with the last
        // argument false the generation stays 0, and the next call passes true and gets generation
        // 1.
        var first = AgentMemoryOperations.Apply(empty, new("op-1", AgentMemoryOperation.Remember, 0, AgentMemoryCategory.Decision, "latest-decision", "hold the bridge"), "squad-1", DateTimeOffset.UnixEpoch, false);
        Assert.Equal(("applied", 1L, 0L), (first.Receipt.Status, first.Document.Revision, first.Document.Generation));
        var edited = AgentMemoryOperations.Apply(first.Document, new("op-2", AgentMemoryOperation.Remember, 1, AgentMemoryCategory.Decision, "latest-decision", "fall back"), "squad-1", DateTimeOffset.UnixEpoch, true);
        // Writing the same key replaces the entry's text instead of adding a second entry.
        Assert.Equal("fall back", Assert.Single(edited.Document.Entries).Text);
        Assert.Equal(1, edited.Document.Generation);
        // Expected revision 1 is stale once the edit has advanced the revision; the result hands
        // back the very same document instance.
        var stale = AgentMemoryOperations.Apply(edited.Document, new("op-3", AgentMemoryOperation.Remember, 1, AgentMemoryCategory.Note, "x", "y"), "squad-1", DateTimeOffset.UnixEpoch, true);
        Assert.Equal((false, "stale_revision"), (stale.Receipt.Accepted, stale.Receipt.Status));
        Assert.Same(edited.Document, stale.Document);

        // Moves the entry into an empty document, where it lands at revision 1 and the result
        // passes Valid.
        var moved = AgentMemoryTransfer.Apply(edited.Document, empty, "squad-1", new("op-4", AgentMemoryOperation.Transfer, 2, AgentMemoryCategory.Decision, "latest-decision", ""), DateTimeOffset.UnixEpoch);
        Assert.Equal(("fall back", 1L), (Assert.Single(moved.Document.Entries).Text, moved.Document.Revision));
        Assert.True(AgentMemoryOperations.Valid(moved.Document));
    }
}
