/*
 * World text roles with fixed values 0 to 4; the zero value is Body.
 */
namespace BrileTec.Shared.UI;

public enum WorldTextRole
{
    Body = 0,
    Name = 1,
    Combat = 2,
    Important = 3,
    SmallCombat = 4,
}
