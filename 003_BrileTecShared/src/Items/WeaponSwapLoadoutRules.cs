using BrileTec.Shared.UI;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>
/// Tool Belt quick-swap is a combat tool: it always equips TWO weapons (primary + offhand bow) and the swap hotkey
/// flips which is drawn. This is the single authority for which primary/offhand pairs are acceptable so the
/// server's authority gate and the client's surface behavior agree.
/// </summary>
public static class WeaponSwapLoadoutRules
{
    public const string MissingSecondaryRequirementText = "Requires an Offhand Bow";

    /// <summary>True when the offhand is a bow (the only seated secondary kind) and the primary is a weapon that forms a pair.</summary>
    public static bool HasRequiredLoadout(IItemTemplateProvider? itemDb, int primaryTemplateId, int offhandTemplateId)
    {
        // A null provider falls back to the shared database, so callers may pass null outside
        // tests.
        IItemTemplateProvider store = itemDb ?? ItemTemplateDatabase.Shared;
        // Order matters: the primary is checked first, and each null-forgiving dereference is
        // reached only after its lookup succeeded.
        return TryGetTemplate(store, primaryTemplateId, out ItemTemplate? primary)
               && IsValidPrimary(primary!)
               && TryGetTemplate(store, offhandTemplateId, out ItemTemplate? offhand)
               && IsValidSecondary(offhand!);
    }

    /// <summary>
    /// Which slot the swap targets from the current stance:
    /// AlternateStance → Weapon slot; any other stance → Offhand slot.
    /// </summary>
    public static bool TryResolveTargetSlot(
        IItemTemplateProvider? itemDb,
        int primaryTemplateId,
        int offhandTemplateId,
        WeaponStance currentStance,
        out EquipmentSlot targetSlot)
    {
        // Set before the loadout check because an out parameter must be assigned on every path;
        // callers must ignore it when this returns false.
        targetSlot = EquipmentSlot.Weapon;
        if (!HasRequiredLoadout(itemDb, primaryTemplateId, offhandTemplateId))
        {
            return false;
        }

        // Drawing from AlternateStance returns to the primary; from any other stance the swap
        // targets the offhand bow.
        targetSlot = currentStance == WeaponStance.AlternateStance
            ? EquipmentSlot.Weapon
            : EquipmentSlot.Offhand;
        return true;
    }

    /// <summary>A valid secondary is a <see cref="WeaponShapeKind.Bow"/> (the only seated secondary kind).</summary>
    public static bool IsValidSecondary(IItemTemplateProvider? itemDb, int templateId)
    {
        IItemTemplateProvider store = itemDb ?? ItemTemplateDatabase.Shared;
        return TryGetTemplate(store, templateId, out ItemTemplate? template) && IsValidSecondary(template!);
    }

    /// <summary>A valid primary is any weapon template (all current classes are primary-capable).</summary>
    public static bool IsValidPrimary(IItemTemplateProvider? itemDb, int templateId)
    {
        IItemTemplateProvider store = itemDb ?? ItemTemplateDatabase.Shared;
        return TryGetTemplate(store, templateId, out ItemTemplate? template) && IsValidPrimary(template!);
    }

    public static bool IsValidPrimary(ItemTemplate template)
    {
        // Any weapon class other than None is accepted, so every current class can be a primary.
        return template != null && template.WeaponType != WeaponType.None;
    }

    public static bool IsValidSecondary(ItemTemplate template)
    {
        // Secondary validity rests on the cosmetic shape, not WeaponType, so a bow-shaped template
        // counts whatever its class.
        return template != null && template.Visual.ShapeKind == WeaponShapeKind.Bow;
    }

    private static bool TryGetTemplate(IItemTemplateProvider itemDb, int templateId, out ItemTemplate? template)
    {
        template = null;
        // Zero and negative ids are rejected before the lookup, so the provider is never queried
        // for them.
        return templateId > 0 && itemDb.TryGet(templateId, out template);
    }
}
