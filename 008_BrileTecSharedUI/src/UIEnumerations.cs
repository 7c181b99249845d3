namespace BrileTec.Shared.UI;

/// <summary>
/// Values are explicit because these enums are registered with Stride's EnumSerializer below;
/// renumbering or reordering members changes how stored values map back.
/// </summary>
public enum NpcRoleKind
{
    Trade = 0,
    Forge = 1,
    Enchant = 2,
    Quests = 3,
}

public enum QuestMarkKind
{
    Available = 0,
    InProgress = 1,
    TurnIn = 2,
    Vendor = 3,
    Done = 4,
}

public enum RelationStance
{
    Neutral = 0,
    Friendly = 1,
    Ally = 2,
    Suspicious = 3,
    Hostile = 4,
    Rage = 5,
}

public enum StatGlyphKind
{
    Health = 0,
    Mana = 1,
    Energy = 2,
    Attack = 3,
    Magic = 4,
    Defense = 5,
    Speed = 6,
    Critical = 7,
    Resistance = 8,
    Default = 9,
}

public enum UIBarVariant
{
    Micro = 0,
    Standard = 1,
    Cast = 2,
    Boss = 3,
    Progress = 4,
}

public enum UIButtonTone
{
    Neutral = 0,
    Accent = 1,
    Success = 2,
    Warning = 3,
    Danger = 4,
    Subtle = 5,
}

public enum UIState
{
    Neutral = 0,
    Stable = 1,
    Warning = 2,
    Danger = 3,
    Enemy = 4,
    Crit = 5,
}

public enum UITextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}

/// <summary>
/// Serialized through Stride like the other UI enums, so keep existing numeric values stable.
/// </summary>
public enum UIWindowHeaderStyle
{
    Decorated = 0,
    Simple = 1,
}

public enum UIWindowPresentationCategory
{
    StandardWindow = 0,
    StaticWindow = 1,
    PlayerWindow = 2,
    ToolWindow = 3,
    BareWindow = 4,
}

public enum UiMarkKind
{
    Bullet = 0,
    Cooldown = 1,
    Cast = 2,
    Range = 3,
    Radius = 4,
    Duration = 5,
    Effect = 6,
    Aura = 7,
    Ready = 8,
    NotReady = 9,
    Locked = 10,
    RankFilled = 11,
    RankEmpty = 12,
    Active = 13,
    Passive = 14,
    Leave = 15,
    Flame = 16,
}

public enum WorldTextRole
{
    Body = 0,
    Name = 1,
    Combat = 2,
    Important = 3,
    SmallCombat = 4,
}
