/*
 * Decides whether two players, or the owners of two combat entities, count as friends. Each side
 * is first reduced to a player id and/or a settler principal key. The two sides are friends if
 * they are the same online player or share a positive party id. Otherwise they are friends if
 * their keys match, they are recorded clanmates, or a departure truce between them is active at
 * the current tick. RecordedClanMembership keeps a revisioned key-to-clan map and records
 * departure truces when clanmates are split up.
 */
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Social;

public static class HardFriendRules
{
    /// <summary>
    /// Both ids must be positive and refer to existing players. Keys are passed as null so that
    /// AreOwners resolves them through the settlement service.
    /// </summary>
    public static bool ArePlayers(SimulationContext context, int playerA, int playerB)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (playerA <= 0 || playerB <= 0 || context.GetPlayerIfExists(playerA) is null
            || context.GetPlayerIfExists(playerB) is null)
        {
            return false;
        }
        return AreOwners(context, playerA, null, playerB, null);
    }

    /// <summary>
    /// A null or unsupported entity fails TryOwner, so the result is false.
    /// </summary>
    public static bool AreCombatOwners(SimulationContext context, ICombatEntity source, ICombatEntity target)
    {
        if (!TryOwner(context, source, out var playerA, out var keyA)
            || !TryOwner(context, target, out var playerB, out var keyB))
        {
            return false;
        }

        return AreOwners(context, playerA, keyA, playerB, keyB);
    }

    private static bool AreOwners(SimulationContext context, int playerA, string? keyA, int playerB, string? keyB)
    {
        // "Online" here means the id is positive and the context holds that player. A player who
        // is online with itself returns true before any party lookup.
        bool playerAOnline = playerA > 0 && context.GetPlayerIfExists(playerA) is not null;
        bool playerBOnline = playerB > 0 && context.GetPlayerIfExists(playerB) is not null;
        if (playerAOnline && playerBOnline && playerA == playerB) return true;
        if (playerAOnline && playerBOnline)
        {
            var partyA = context.PartyService.GetPartyIdForPlayer(playerA);
            // A party id must be present and positive on A, so two players without a party never
            // match on a null or zero id.
            if (partyA is { Value: > 0 } && partyA == context.PartyService.GetPartyIdForPlayer(playerB))
                return true;
        }
        // A missing key is resolved from the player id. If it cannot be resolved, the answer is
        // false even when the other side has a key.
        if (string.IsNullOrEmpty(keyA))
        {
            if (playerA <= 0 || !context.Settlements.TryResolveSettlerKey(playerA, out keyA)) return false;
        }
        if (string.IsNullOrEmpty(keyB))
        {
            if (playerB <= 0 || !context.Settlements.TryResolveSettlerKey(playerB, out keyB)) return false;
        }
        return string.Equals(keyA, keyB, StringComparison.Ordinal)
            || context.RecordedClans.AreClanmates(keyA, keyB)
            || context.DepartureTruces.IsActive(keyA, keyB, context.CurrentTick);
    }

    /// <summary>
    /// A player yields only its id, and a minion yields its owner's id when the resolver finds one.
    /// A tower yields its settler key, plus its owner id if that id resolves to the same key or the
    /// tower has no key. For example, a tower keyed K whose owner id resolves to J keeps playerId 0
    /// and is judged by K alone.
    /// </summary>
    private static bool TryOwner(SimulationContext context, ICombatEntity? actor, out int playerId,
        out string? principalKey)
    {
        playerId = 0;
        principalKey = null;
        switch (actor)
        {
            case PlayerState player:
                playerId = player.PlayerId;
                return true;
            case AI.AIAgentState minion when Diplomacy.DiplomacyResolver.TryResolveMinionOwner(context, minion, out var owner):
                playerId = owner.PlayerId;
                return true;
            case Building.TowerState tower when tower.OwnerPlayerId > 0 || !string.IsNullOrWhiteSpace(tower.OwnerSettlerKey):
                principalKey = tower.OwnerSettlerKey;
                if (tower.OwnerPlayerId > 0 && context.Settlements.TryResolveSettlerKey(
                        tower.OwnerPlayerId, out var towerOwnerKey)
                    && (principalKey is null || string.Equals(principalKey, towerOwnerKey, StringComparison.Ordinal)))
                    playerId = tower.OwnerPlayerId;
                return true;
            default:
                return false;
        }
    }
}

public sealed record PrincipalClanMembership(string PrincipalKey, int ClanId);

public sealed class RecordedClanMembership
{
    private Dictionary<string, int> _clanByPrincipal = new(StringComparer.Ordinal);
    public long Revision { get; private set; }

    /// <summary>
    /// Returns 0 for unknown principals; Apply never stores 0.
    /// </summary>
    public int GetClanId(string principalKey) => _clanByPrincipal.GetValueOrDefault(principalKey);

    public bool Apply(long revision, IReadOnlyList<PrincipalClanMembership> members,
        DepartureTruceRegistry? departureTruces = null, int currentTick = 0,
        Func<string, string, bool>? stillParty = null)
    {
        // Stale or equal revisions are refused and leave the state untouched.
        if (revision <= Revision || members is null) return false;
        var next = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var member in members)
        {
            // One null member, blank key, non-positive clan id or duplicate key rejects the whole
            // batch. The partly built map is discarded.
            if (member is null || string.IsNullOrWhiteSpace(member.PrincipalKey)
                || member.ClanId <= 0 || !next.TryAdd(member.PrincipalKey, member.ClanId))
                return false;
        }
        if (departureTruces is not null)
        {
            // Every pair that shared a clan before is checked, which is quadratic in the previous
            // membership. Take A and B, both in clan 3 before. If B is now absent or in clan 5, a
            // truce is recorded at currentTick, unless stillParty reports them as still partied.
            var previous = _clanByPrincipal.ToArray();
            for (int i = 0; i < previous.Length; i++)
            {
                for (int j = i + 1; j < previous.Length; j++)
                {
                    if (previous[i].Value != previous[j].Value) continue;
                    if (!next.TryGetValue(previous[i].Key, out int a)
                        || !next.TryGetValue(previous[j].Key, out int b) || a != b)
                    {
                        if (stillParty is null || !stillParty(previous[i].Key, previous[j].Key))
                            departureTruces.Record(previous[i].Key, previous[j].Key, currentTick);
                    }
                }
            }
        }
        // The swap happens only after validation and truce recording, so a rejected Apply changes
        // nothing.
        _clanByPrincipal = next;
        Revision = revision;
        return true;
    }

    public bool AreClanmates(string? principalA, string? principalB) =>
        !string.IsNullOrWhiteSpace(principalA) && !string.IsNullOrWhiteSpace(principalB)
        && _clanByPrincipal.TryGetValue(principalA, out int a)
        && _clanByPrincipal.TryGetValue(principalB, out int b) && a == b;

    public void WriteState(BinaryWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Nothing, not even the tag, is written before the first accepted Apply.
        if (Revision == 0) return;
        writer.Write("recorded-clan-membership-v1");
        writer.Write(Revision);
        writer.Write(_clanByPrincipal.Count);
        // Ordinal key order makes the output independent of dictionary enumeration order.
        foreach (var pair in _clanByPrincipal.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            writer.Write(pair.Key);
            writer.Write(pair.Value);
        }
    }

    /// <summary>
    /// Resolves both player ids to settler keys; if either fails to resolve, the answer is false.
    /// </summary>
    public bool AreLiveClanmates(Settlement.SettlementService identities, int playerA, int playerB)
    {
        ArgumentNullException.ThrowIfNull(identities);
        return identities.TryResolveSettlerKey(playerA, out string? a)
            && identities.TryResolveSettlerKey(playerB, out string? b) && AreClanmates(a, b);
    }
}
