/*
 * Defines enums for UI display mode, equipment slots, bit-flag sets of UI data sections and skill
 * blockers, and skill key shortcuts.
 */
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.UI;

public enum UIDisplayMode : byte { Simple = 0, Advanced = 1 }
public enum EquipmentSlot : int { Weapon = 0, Offhand = 1, Armor = 2, Necklace = 3, Accessory = 4, Cosmetic = 5, Helmet = 6, Boots = 7, Device = 8 }

[Flags]
public enum UIDataFlags : int
{
    None = 0,
    Inventory = 1 << 0,
    Equipment = 1 << 1,
    Money = 1 << 2,
    Stats = 1 << 3,
    Position = 1 << 4,
    Resources = 1 << 5,
    Progression = 1 << 6,
    Skills = 1 << 7,
    /// <summary>
    /// All ORs the eight section bits 0 through 7, giving 255; a new section needs its own bit and
    /// an entry here.
    /// </summary>
    All = Inventory | Equipment | Money | Stats | Position | Resources | Progression | Skills
}

[Flags]
public enum SkillBlockers : byte
{
    None = 0,
    Resource = 1 << 0,
    Cooldown = 1 << 1,
    Loom = 1 << 2,
    Thread = 1 << 3,
    ManaLock = 1 << 4,
}

public enum SkillShortcut : int
{
    None = 0,
    Q = 1,
    E = 2,
    R = 3,
    T = 4,
    Y = 5,
    U = 6,
    I = 7,
    O = 8,
    P = 9,
    F = 10,
    G = 11,
    H = 12,
    J = 13,
    K = 14,
    L = 15,
    Z = 16,
    X = 17,
    C = 18,
    V = 19,
    B = 20,
    N = 21,
    M = 22,
    Space = 23,
    DoubleSpace = 24,
}
