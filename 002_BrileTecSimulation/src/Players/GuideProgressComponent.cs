/*
 * Records per-player Guide lesson progress as flag sets, keyed by topic and lesson revision. Only
 * actions on a lesson that the shared catalog currently lists at the same revision are accepted.
 * Apply merges new flags into an entry and bumps Revision only when something actually changes.
 * Capture hands out the entries together with that revision. Restore replaces every entry after
 * validation and resets Revision to zero.
 */
using System.Collections.Generic;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Players;

/// <summary>Authoritative per-player Guide learning projection.</summary>
public sealed class GuideProgressComponent
{
    private readonly Dictionary<(string TopicId, int LessonRevision), GuideProgressEntry> _entries = new();

    public int Revision { get; private set; }

    public bool Apply(string topicId, int lessonRevision, GuideProgressAction action, int answer)
    {
        // A mismatched lesson revision is rejected, so progress recorded under another revision of
        // a topic is never extended.
        if (!GameGuideCatalog.TryGet(topicId, out var lesson) || lesson.Revision != lessonRevision)
            return false;
        // Every accepted action also sets Viewed. An Answer counts only when it equals a
        // non-negative CorrectAnswer, so a lesson whose CorrectAnswer is negative can never
        // complete its challenge.
        var increment = action switch
        {
            GuideProgressAction.View => GuideProgressFlags.Viewed,
            GuideProgressAction.Discover => GuideProgressFlags.Viewed | GuideProgressFlags.Discovered,
            GuideProgressAction.AcknowledgeInvitation => GuideProgressFlags.Viewed | GuideProgressFlags.InvitationAcknowledged,
            GuideProgressAction.Answer when lesson.CorrectAnswer >= 0 && lesson.CorrectAnswer == answer =>
                GuideProgressFlags.Viewed | GuideProgressFlags.ChallengeCompleted,
            _ => GuideProgressFlags.None,
        };
        if (increment == GuideProgressFlags.None)
            return false;
        var key = (topicId, lessonRevision);
        var current = _entries.TryGetValue(key, out var existing) ? existing.Flags : GuideProgressFlags.None;
        // If the entry already holds every flag, the call reports success without writing or
        // bumping Revision.
        if ((current | increment) == current)
            return true;
        // New keys stop at 128 entries, but existing entries can still gain flags.
        if (!_entries.ContainsKey(key) && _entries.Count >= 128)
            return false;
        _entries[key] = new GuideProgressEntry(topicId, lessonRevision, current | increment);
        // Revision wraps from int.MaxValue back to 0 instead of overflowing.
        Revision = Revision == int.MaxValue ? 0 : Revision + 1;
        return true;
    }

    public GuideLearningState Capture(int ownerId)
        => new(ownerId, Revision, _entries.Values);

    public void Restore(IEnumerable<GuideProgressEntry> entries)
    {
        // The entries are wrapped in a full state object so they can be validated before the
        // current entries are cleared.
        var state = new GuideLearningState(ownerId: 1, revision: 0, entries);
        GuideLearningStateSerializer.Validate(state);
        _entries.Clear();
        foreach (var entry in state.Entries)
            _entries.Add((entry.TopicId, entry.LessonRevision), entry);
        Revision = 0;
    }
}
