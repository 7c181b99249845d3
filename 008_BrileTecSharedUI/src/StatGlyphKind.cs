/*
 * Stat glyph kinds 0 to 9; Default is 9, while the zero value is Health.
 */
namespace BrileTec.Shared.UI;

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
