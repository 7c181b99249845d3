/*
 * HasAny is true when flags share any bit with check, and HasAll only when flags contain every bit
 * of check.
 */
namespace BrileTec.Shared.UI;

public static class UIDataFlagsExtensions
{
    public static bool HasAny(this UIDataFlags flags, UIDataFlags check) => (flags & check) != 0;
    public static bool HasAll(this UIDataFlags flags, UIDataFlags check) => (flags & check) == check;
}
