using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

// =============================================================================
// SKILL SYSTEM SNAPSHOTS
// =============================================================================
// Network representations of authoritative skill state.
// =============================================================================

/// <summary>
/// Complete skill cast state for a session.
/// Contains all currently-casting players so a fresh client can resume
/// rendering in-flight casts right away.
/// </summary>
public sealed class SkillCastStateSnapshot
{
    /// <summary>
    /// Shared instance that callers can return when no casts are active.
    /// </summary>
    public static SkillCastStateSnapshot Empty { get; } =
        new(Array.Empty<SkillCastStateEntrySnapshot>());

    public SkillCastStateSnapshot(IReadOnlyList<SkillCastStateEntrySnapshot> casts)
    {
        // A null list becomes empty so consumers can iterate Casts without a null check.
        Casts = casts ?? Array.Empty<SkillCastStateEntrySnapshot>();
    }

    public IReadOnlyList<SkillCastStateEntrySnapshot> Casts { get; }
}
