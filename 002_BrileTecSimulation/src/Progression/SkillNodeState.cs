/*
 * Immutable value holding one character's unlock status and rank for one skill node.
 */
using System.Text.Json;

namespace BrileTec.Simulation.Progression;

/// <summary>
/// Equality compares all five fields by value.
/// </summary>
public readonly record struct SkillNodeState(
    int CharacterId,
    string NodeId,
    bool Unlocked,
    int Rank,
    int LastUpdatedTick);
