using System.Collections.Generic;

namespace GameAgent.Abstractions;

/// <summary>One of the classes offered at character creation.</summary>
public sealed record ClassChoiceObservation(string ClassId, string Name);

/// <summary>One worn item: the equipment slot and the item template.</summary>
public sealed record EquipmentSlotObservation(int Slot, int TemplateId);

/// <summary>A learned skill: id, rank and current mastery-point pool.</summary>
public sealed record LearnedSkillObservation(int SkillId, int Rank, int MasteryPoints);

/// <summary>One inventory stack: the slot, the item template and how many.</summary>
public sealed record InventorySlotObservation(
    int SlotIndex,
    int TemplateId,
    int Quantity);

/// <summary>The inventory list as captured at one tick.</summary>
public sealed record InventoryObservation(
    int CaptureTick,
    IReadOnlyList<InventorySlotObservation> Slots);
