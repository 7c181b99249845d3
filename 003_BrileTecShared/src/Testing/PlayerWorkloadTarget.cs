/*
 * An immutable record holding one workload participant's settings: its identifiers, role, starting
 * tick and position, plus the ids, coordinates and quantities for the world objects it can
 * interact with.
 */
using System;

namespace BrileTec.Shared.Testing;

/// <summary>
/// As a record, two targets are equal when every property matches, and a with-expression copies one
/// while changing only the named properties.
/// </summary>
public sealed record PlayerWorkloadTarget
{
    public int Index { get; init; }
    public int ActorId { get; init; }
    public PlayerWorkloadRole Role { get; init; }
    /// <summary>
    /// Properties left out of an initializer keep these defaults, so ClassId is "Warrior" and
    /// ArenaIndex is 4, while every other member is zero.
    /// </summary>
    public string ClassId { get; init; } = "Warrior";
    public int ArenaIndex { get; init; } = 4;
    public int ReadyTick { get; init; }
    public float X { get; init; }
    public float Z { get; init; }
    public int NpcId { get; init; }
    public float NpcX { get; init; }
    public float NpcZ { get; init; }
    public float NpcInteractionRadius { get; init; }
    public int QuestId { get; init; }
    public int PickupId { get; init; }
    public int RecipeId { get; init; }
    public int IngredientTemplateId { get; init; }
    public int IngredientQuantity { get; init; }
    public int ItemTemplateId { get; init; }
    public int SupplyNpcId { get; init; }
    public int SupplyItemTemplateId { get; init; }
    public int TowerId { get; init; }
    public int EnemyId { get; init; }
    public float EnemyX { get; init; }
    public float EnemyZ { get; init; }
}
