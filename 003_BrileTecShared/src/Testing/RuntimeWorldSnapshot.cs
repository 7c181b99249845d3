/*
 * Immutable record of one captured world state, with its run id, sequence, UTC capture time and
 * tick, and player, agent and tower lists.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Testing;

/// <summary>
/// QuestState and LocalPlayerMoney default to null, so callers may leave them out.
/// </summary>
public sealed record RuntimeWorldSnapshot(
    string RunId,
    long Sequence,
    DateTime CapturedAtUtc,
    int Tick,
    int? LocalPlayerId,
    int? LocalArenaIndex,
    IReadOnlyList<RuntimeEntitySnapshot> Players,
    IReadOnlyList<RuntimeEntitySnapshot> Agents,
    IReadOnlyList<RuntimeEntitySnapshot> Towers,
    QuestStateSnapshot? QuestState = null,
    int? LocalPlayerMoney = null);
