/*
 * Roles an NPC can fill, numbered explicitly from 0 to 3.
 */
namespace BrileTec.Shared.UI;

public enum NpcRoleKind
{
    Trade = 0,
    Forge = 1,
    Enchant = 2,
    Quests = 3,
}
