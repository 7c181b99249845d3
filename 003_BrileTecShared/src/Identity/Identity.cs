/*
 * Packs a character's eight appearance bytes into one long and validates them, and decides which
 * starting location ids are accepted. TryUnpack decodes the long and checks ranges through
 * IsValidSet.
 */
namespace BrileTec.Shared.Identity;

// Character appearance token + starting-location catalog.
// Pure data/logic segment (no I/O).

public readonly record struct CharacterAppearance(
        byte Version,
        byte SkinTone,
        byte SkinPattern,
        byte HeadSize,
        byte BodySize,
        byte Muscle,
        byte EyeStyle,
        byte NoseStyle)
{
    public static CharacterAppearance Default => new(1, 1, 0, 2, 2, 1, 0, 0);

    // A zero token means "no appearance chosen yet".
    public bool IsSet => Version != 0;

    /// <summary>
    /// BodySize 2, or any value outside 0–4, gives scale 1.
    /// </summary>
    public float BodyScale => BodySize switch { 0 => 0.94f, 1 => 0.97f, 3 => 1.03f, 4 => 1.06f, _ => 1f };

    /// <summary>
    /// Version sits in the lowest byte and NoseStyle in the highest; Default packs to
    /// 0x0000010202000101.
    /// </summary>
    public long Pack() => Version | (long)SkinTone << 8 | (long)SkinPattern << 16 | (long)HeadSize << 24 | (long)BodySize << 32 | (long)Muscle << 40 | (long)EyeStyle << 48 | (long)NoseStyle << 56;
    public static CharacterAppearance Unpack(long packed) => new((byte)packed, (byte)(packed >> 8), (byte)(packed >> 16), (byte)(packed >> 24), (byte)(packed >> 32), (byte)(packed >> 40), (byte)(packed >> 48), (byte)(packed >> 56));
}

public static class CharacterAppearancePolicy
{
    /// <summary>
    /// Only version 1 passes; each other byte must sit below its own limit.
    /// </summary>
    public static bool IsValidSet(CharacterAppearance value) =>
        value.Version == 1 && value.SkinTone < 6 && value.SkinPattern < 4 && value.HeadSize < 5 && value.BodySize < 5 && value.Muscle < 4 && value.EyeStyle < 4 && value.NoseStyle < 4;

    /// <summary>
    /// Zero is accepted as the unset token; the value is filled in even when the result is false.
    /// </summary>
    public static bool TryUnpack(long packed, out CharacterAppearance value)
    {
        value = CharacterAppearance.Unpack(packed);
        return packed == 0 || IsValidSet(value);
    }
}

// Named starting spots; only approved ones are accepted.
public static class StartingLocationCatalog
{
    public sealed record Location(string Id, string LabelKey);

    public static IReadOnlyList<Location> Approved { get; } = Array.AsReadOnly(
    [
        new Location("starter-outpost", "preparation.starterOutpost")
    ]);

    public const string DefaultId = "starter-outpost";

    /// <summary>
    /// Compares with DefaultId alone; null or empty ids also pass.
    /// </summary>
    public static bool IsApproved(string id) => string.IsNullOrEmpty(id) || id == DefaultId;
}
