/*
 * Records which parts of each guide lesson a player has seen or answered, keyed by topic id and
 * lesson revision, and advances Revision whenever stored flags gain bits. Apply is the mutation
 * path during play, Capture packages the entries with the counter, and Restore replaces them all.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Players;

/// <summary>
/// Persistent, server-owned learning state.
/// </summary>
public sealed class GuideProgressComponent
{
    /// <summary>
    /// At most 128 distinct (topic, revision) keys are kept, and Apply only ever adds bits to an
    /// entry's flags.
    /// </summary>
    private readonly Dictionary<(string TopicId, int Revision), GuideProgressEntry> _entries = [];

    public int Revision { get; private set; }

    /// <summary>
    /// Returns false for an unknown topic, a stale lesson revision, an action that grants nothing,
    /// or a new key past the cap. Returns true when the flags already held everything requested.
    /// </summary>
    public bool Apply(string topicId, int lessonRevision, GuideProgressAction action, int answer)
    {
        if (!GameGuideCatalog.TryGet(topicId, out GuideTopicDefinition? lesson) || lesson.Revision != lessonRevision)
        {
            return false;
        }

        // Every granted action also marks the plan as observed. A question counts only when the
        // lesson's correct answer is non-negative and equals the given one; a wrong answer grants
        // nothing.
        GuideProgressFlags requested = action switch
        {
            GuideProgressAction.ViewedPlan => GuideProgressFlags.PlanObserved,
            GuideProgressAction.ViewedAction => GuideProgressFlags.PlanObserved | GuideProgressFlags.ActionObserved,
            GuideProgressAction.ViewedKnowledge => GuideProgressFlags.PlanObserved | GuideProgressFlags.KnowledgeObserved,
            GuideProgressAction.AnsweredQuestion when lesson.CorrectAnswer >= 0 && lesson.CorrectAnswer == answer =>
                GuideProgressFlags.PlanObserved | GuideProgressFlags.ActionObserved | GuideProgressFlags.AnswerPass,
            _ => GuideProgressFlags.None
        };
        if (requested == GuideProgressFlags.None)
        {
            return false;
        }

        var key = (topicId, lessonRevision);
        GuideProgressFlags current = _entries.TryGetValue(key, out GuideProgressEntry? entry)
            ? entry.Flags : GuideProgressFlags.None;
        // A request that adds no new bit changes neither the entries nor Revision, so repeated
        // views are not counted as changes.
        if ((current | requested) == current)
        {
            return true;
        }

        if (!_entries.ContainsKey(key) && _entries.Count >= 128)
        {
            return false;
        }

        _entries[key] = new GuideProgressEntry(topicId, lessonRevision, current | requested);
        // Revision wraps from int.MaxValue back to 0 rather than overflowing.
        Revision = Revision == int.MaxValue ? 0 : Revision + 1;
        return true;
    }

    public GuideLearningState Capture(int ownerId) => new(ownerId, Revision, _entries.Values);

    public void Restore(IEnumerable<GuideProgressEntry> entries)
    {
        // Owner id 1 and revision 0 only let validation run over the incoming entries, and it runs
        // before the current entries are cleared.
        var restored = new GuideLearningState(1, 0, entries);
        GuideLearningStateSerializer.Validate(restored);
        _entries.Clear();
        foreach (GuideProgressEntry entry in restored.Entries)
        {
            // Add throws on a duplicate (topic, revision) key.
            _entries.Add((entry.TopicId, entry.LessonRevision), entry);
        }

        // Restore establishes a pristine baseline.
        Revision = 0;
    }
}
