/*
 * Carries one hotbar slot's skill readiness at a tick, with a reason text and optional cost, cast
 * count, cooldown, range and targeting details; when written with System.Text.Json, a null
 * ReasonCode is left out.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.UI;

public sealed record SkillActionReadout(
    int Tick, int HotbarSlot, int SkillId, ActionReadiness Readiness, string Reason,
    float? ResourceCost, int? ResourceLimitedCastCount, bool? ResourceUnlimited,
    int? CooldownUntilTick, int? CooldownDurationTicks, float? Range,
    SkillTargetMode? TargetMode)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CombatReadoutReason? ReasonCode { get; init; }
}
