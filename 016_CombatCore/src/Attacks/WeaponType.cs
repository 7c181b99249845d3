namespace BrileTec.Shared.Items;

/// <summary>
/// 已裝備武器的戰鬥分類，決定附著類型與運動動畫。
/// 飾品、盔甲、消耗品與建築屬於獨立的槽類型，不屬於此處。
/// </summary>
public enum WeaponType : byte
{
    /// <summary>
    /// None means no weapon is equipped; the byte values must stay fixed.
    /// </summary>
    None = 0,
    Sword = 1,
    Bow = 2,
    Claw = 3,
    Spear = 4,
    Axe = 5,
}
