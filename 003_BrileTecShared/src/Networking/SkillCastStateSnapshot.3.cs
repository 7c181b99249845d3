/*
 * Wraps a read-only list of skill cast entries, storing an empty array when given null; Empty is a
 * shared instance with no casts.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Networking;

public sealed class SkillCastStateSnapshot
{
    public static SkillCastStateSnapshot Empty { get; } = new(Array.Empty<SkillCastStateEntrySnapshot>());

    public SkillCastStateSnapshot(IReadOnlyList<SkillCastStateEntrySnapshot> casts)
    {
        Casts = casts ?? Array.Empty<SkillCastStateEntrySnapshot>();
    }

    public IReadOnlyList<SkillCastStateEntrySnapshot> Casts { get; }
}
