/*
 * Immutable record bundling settlement identity, arena index, anchor X/Z position and byte codes.
 */
namespace BrileTec.Shared.Networking;

public sealed record SettlementHomeBuildContext(
    int SettlementId,
    string SettlementName,
    int ArenaIndex,
    float AnchorWorldX,
    float AnchorWorldZ,
    byte ViewerRole,
    byte UpkeepState);
