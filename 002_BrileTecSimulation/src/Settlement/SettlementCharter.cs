/*
 * Tracks one settlement's charter: founder, anchor cell, treasury and upkeep status, members with
 * roles, cached member display names, and incidents keyed by aggressor. Ownership is tied to the
 * founder: the constructor seeds the founder as Owner, and SetMember rejects any change to that.
 * MembershipVersion and DisplayNameVersion increase only when their data actually changes, so a
 * reader can compare versions to detect edits. RetireIdentity rewrites one key to a tombstone
 * across founder, membership and incidents.
 */
using BrileTec.Shared.Settlement;

namespace BrileTec.Simulation.Settlement;

/// <summary>
/// 露营地契约类。
/// </summary>
public sealed class SettlementCharter
{
    /// <summary>
    /// Ordinal-keyed cache that only ever holds normalized, non-empty names.
    /// </summary>
    private readonly Dictionary<string, string> _memberDisplayNames;

    public SettlementCharter(
        int settlementId,
        string name,
        string founderKey,
        long foundedWorldTick)
        : this(settlementId, name, founderKey, foundedWorldTick, null)
    {
    }

    /// <summary>
    /// A null name becomes empty, and a null founder key throws before any dictionary is built.
    /// Upkeep counts as paid through the founding tick.
    /// </summary>
    public SettlementCharter(
        int settlementId,
        string name,
        string founderKey,
        long foundedWorldTick,
        string? founderDisplayName)
    {
        SettlementId = settlementId;
        Name = name ?? string.Empty;
        FounderKey = founderKey ?? throw new ArgumentNullException(nameof(founderKey));
        FoundedWorldTick = foundedWorldTick;
        UpkeepPaidThroughWorldTick = foundedWorldTick;
        Members = new Dictionary<string, SettlementRole>(StringComparer.Ordinal)
        {
            [founderKey] = SettlementRole.Owner,
        };
        _memberDisplayNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // A founder name that normalizes to something makes DisplayNameVersion 1 from the start,
        // while a null or blank one leaves the cache empty.
        SetMemberDisplayName(founderKey, founderDisplayName);
        Incidents = new Dictionary<string, SettlementIncident>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Exact-match identity retirement.
    /// </summary>
    public void RetireIdentity(string key, string tombstone)
    {
        // The role moves to the tombstone key, overwriting any entry already under that key. The
        // display name is dropped rather than moved. The incident moves with its aggressor fields
        // rewritten, and that move does not change either version.
        if (FounderKey == key)
            FounderKey = tombstone;

        if (Members.Remove(key, out SettlementRole role))
        {
            Members[tombstone] = role;
            MembershipVersion++;
        }

        if (_memberDisplayNames.Remove(key))
            DisplayNameVersion++;

        if (Incidents.Remove(key, out SettlementIncident? incident))
        {
            Incidents[tombstone] = incident with
            {
                AggressorKey = tombstone,
                AggressorDisplayName = null,
            };
        }
    }

    public int SettlementId { get; }
    public string Name { get; set; }
    public string FounderKey { get; private set; }
    public int ArenaIndex { get; set; }
    public int AnchorGridX { get; set; }
    public int AnchorGridZ { get; set; }
    public long TreasuryBalance { get; set; }
    public SettlementUpkeepState UpkeepState { get; set; }
    public int UpkeepDebtPeriods { get; set; }
    public long UpkeepPaidThroughWorldTick { get; set; }
    public long FoundedWorldTick { get; }
    public Dictionary<string, SettlementRole> Members { get; }
    public Dictionary<string, SettlementIncident> Incidents { get; }
    public int MembershipVersion { get; private set; }
    public int DisplayNameVersion { get; private set; }

    public void SetMember(string settlerKey, SettlementRole role) =>
        SetMember(settlerKey, role, null);

    public void SetMember(string settlerKey, SettlementRole role, string? displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settlerKey);
        bool isFounder = string.Equals(settlerKey, FounderKey, StringComparison.Ordinal);
        // Examples: giving the founder the Member role throws, and so does giving Owner to anyone
        // else.
        if ((isFounder && role != SettlementRole.Owner) ||
            (!isFounder && role == SettlementRole.Owner))
        {
            throw new ArgumentException(
                "Owner is non-transferable and must remain with the founder.",
                nameof(role));
        }

        // The name is updated before the role comparison, so a repeat call with the same role can
        // still refresh the name and bump DisplayNameVersion while leaving MembershipVersion
        // alone.
        SetMemberDisplayName(settlerKey, displayName);
        if (Members.TryGetValue(settlerKey, out SettlementRole existing) && existing == role)
            return;

        Members[settlerKey] = role;
        MembershipVersion++;
    }

    public bool RemoveMember(string settlerKey)
    {
        // The founder can never be removed, and a blank or unknown key returns false without
        // touching either version.
        if (string.IsNullOrWhiteSpace(settlerKey) ||
            string.Equals(settlerKey, FounderKey, StringComparison.Ordinal) ||
            !Members.Remove(settlerKey))
        {
            return false;
        }

        if (_memberDisplayNames.Remove(settlerKey))
            DisplayNameVersion++;
        MembershipVersion++;
        return true;
    }

    /// <summary>
    /// Returns the cached, UTF-8-bounded display name of a member.
    /// </summary>
    public bool TryGetMemberDisplayName(string settlerKey, out string? displayName) =>
        _memberDisplayNames.TryGetValue(settlerKey, out displayName);

    private void SetMemberDisplayName(string settlerKey, string? displayName)
    {
        // The name is normalized before comparing, so inputs that differ only in outer whitespace
        // count as the same name and cause no version bump.
        string? normalized = SettlementDisplayNamePolicy.Normalize(displayName);
        // A missing name leaves the cache untouched.
        if (normalized is null ||
            _memberDisplayNames.TryGetValue(settlerKey, out string? existing) &&
            string.Equals(existing, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _memberDisplayNames[settlerKey] = normalized;
        DisplayNameVersion++;
    }

    public void SetIncident(SettlementIncident incident)
    {
        ArgumentNullException.ThrowIfNull(incident);
        // Incidents are compared by value, and an identical one skips the write. Neither branch
        // changes a version counter.
        if (Incidents.TryGetValue(incident.AggressorKey, out SettlementIncident? existing) &&
            existing == incident)
        {
            return;
        }

        Incidents[incident.AggressorKey] = incident;
    }

    // Settlers without membership have no authority.
    public SettlementRole ResolveRole(string? settlerKey)
    {
        return settlerKey is not null &&
            Members.TryGetValue(settlerKey, out SettlementRole role)
            ? role
            : SettlementRole.None;
    }

    public bool GatesLatchedOpenByAbandonment { get; set; }

    /// <summary>
    /// True for the Abandoned and Released upkeep states only.
    /// </summary>
    public bool OperationsLocked =>
        UpkeepState is SettlementUpkeepState.Abandoned or SettlementUpkeepState.Released;
}
