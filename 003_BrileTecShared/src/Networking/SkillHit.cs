/*
 * Byte-backed codes for skill-cast rejection, cast visual state and flags, and what ended a beam.
 */
namespace BrileTec.Shared.Networking;

public enum SkillCastRejectReason : byte
{
    None = 0,
    MissingSecondaryWeapon = 1,
}

public enum SkillCastVisualState : byte
{
    Casting = 0,
    Impact = 1,
}

[System.Flags]
public enum SkillCastVisualFlags : byte
{
    None = 0,
    Area = 1 << 0,
    Special = 1 << 1,
    Boss = 1 << 2,
    GrayBang = 1 << 3,
    RadiatPower = 1 << 4,
    Wamper = 1 << 5,
    Channel = 1 << 6,
    /// <summary>
    /// BasicForm is 1 &lt;&lt; 7 = 128, so all eight bits of the byte are taken.
    /// </summary>
    BasicForm = 1 << 7,
}

public enum BeamContactKind : byte
{
    RangeEnd = 0,
    Wall = 1,
    Entity = 2,
}
