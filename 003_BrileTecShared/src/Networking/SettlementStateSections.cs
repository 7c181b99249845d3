using System.Buffers.Binary;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// One member row in the settlement roster HUD.
/// </summary>
public sealed record SettlementMemberEntry(
    string MemberKey,
    byte Role,
    bool IsOnline);

/// <summary>
/// Per-tower gate state for one settlement tower.
/// </summary>
public sealed record SettlementGateEntry(long StructureId, bool GateOpen);

/// <summary>
/// Compact summary of a settlement the player is near.
/// </summary>
public sealed record NearbySettlementEntry(
    int SettlementId,
    string Name,
    byte UpkeepState);
