/*
 * UI mark kinds with fixed values 0 to 16; the zero value, and so an unset mark, is Bullet.
 */
namespace BrileTec.Shared.UI;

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
