/*
 * Declares two immutable positional records for a portable combat import: one ties the import to
 * hashes, identities, generations and epochs, the other holds vital values.
 */
using System;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Record equality compares every component, so two bindings match only when all of them agree.
/// </summary>
public sealed record PortableCombatImportBinding(
    Guid ImportId,
    string PayloadSha256,
    string ContentHash,
    string PolicyId,
    int PolicyRevision,
    string PolicySha256,
    string EligibilityId,
    string EligibilitySha256,
    string NormalizationId,
    string NormalizationSha256,
    string UserId,
    string CharacterId,
    Guid LeaseOperationId,
    long LeaseGeneration,
    long ControllerGeneration,
    Guid SessionGeneration,
    string TargetId,
    string WorldId,
    string WorldGeneration,
    long WorldEpoch,
    long CharacterEpoch,
    long CheckpointRevision,
    string Environment);

/// <summary>
/// Only stamina and rage carry their own maximums; device charge is an integer.
/// </summary>
public sealed record PortableCombatImportVitals(
    float Health,
    float Energy,
    float Mana,
    float Stamina,
    float MaxStamina,
    float Rage,
    float MaxRage,
    int DeviceCharge,
    float DeviceRecoveryRemainingSeconds);
