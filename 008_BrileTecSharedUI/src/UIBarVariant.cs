/*
 * Bar variants with fixed values 0 to 4; an unset variant is Micro.
 */
namespace BrileTec.Shared.UI;

public enum UIBarVariant
{
    Micro = 0,
    Standard = 1,
    Cast = 2,
    Boss = 3,
    Progress = 4,
}
