/*
 * Holds one immutable capture of runtime UI state: connection state, viewport and canvas geometry,
 * open windows and HUD panels, frame and snapshot timing percentiles, spike and freeze counts,
 * shadow settings and Los generation counters. As a positional record it gets value equality, but
 * the two list properties compare by reference.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Testing;

/// <summary>
/// Only the first nine parameters are required, and LocalPlayerId among them may still be null. The
/// optional timing and count fields default to null rather than zero, so null marks a value that
/// was not supplied. The two lists also default to null rather than empty, and the three Los
/// generations start at -1.
/// </summary>
public sealed record RuntimeUiSnapshot(string ConnectionState,
    float ViewportWidth,
    float ViewportHeight,
    float CanvasWidth,
    float CanvasHeight,
    float CanvasScale,
    float CanvasOffsetX,
    float CanvasOffsetY,
    int? LocalPlayerId,
    bool QuestLogOpen = false,
    bool VendorOpen = false,
    bool CraftingOpen = false,
    string WindowsPolicy = "authoritative_closed_default",
    IReadOnlyList<string> OpenWindows = null,
    IReadOnlyList<string> VisibleHudPanels = null,
    bool AiOverlayEnabled = false,
    RuntimeObservationMetadata LatestObservation = null,
    float? FrameTimeAvgMs = null,
    float? FrameTimeP95Ms = null,
    float? SnapshotAgeP95Ms = null,
    float? SnapshotJitterP95Ms = null,
    float? SnapshotParserDurationP50Ms = null,
    float? SnapshotParserDurationP95Ms = null,
    float? SnapshotParserDurationP99Ms = null,
    float? SnapshotSectionApplyDurationP50Ms = null,
    float? SnapshotSectionApplyDurationP95Ms = null,
    float? SnapshotSectionApplyDurationP99Ms = null,
    string LatestSpikeLabel = null,
    float? LatestSpikeDurationMs = null,
    string WorstSpikeLabel = null,
    float? WorstSpikeDurationMs = null,
    int? SpikeRollingCount = null,
    int? SpikeTotalCount = null,
    float? RawFrameTimeMaxMs = null,
    int? FreezeCount = null,
    float? FrameTimeP99Ms = null,
    bool? LightingOptimizationEnabled = null,
    string ShadowDetailStored = null,
    string ShadowDetailEffective = null,
    int LosRequestedGeneration = -1,
    int LosBuiltGeneration = -1,
    int LosPresentedGeneration = -1,
    bool GameplayPresentationReady = false);
