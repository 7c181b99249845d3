/*
 * Text alignment choices 0 to 2; the zero value is Left.
 */
namespace BrileTec.Shared.UI;

public enum UITextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}
