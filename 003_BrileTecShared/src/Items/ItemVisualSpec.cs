namespace BrileTec.Shared.Items;

/// <summary>
/// Runtime visual facts of an item template that gameplay reads: the weapon silhouette and its
/// blade scale. HasWeaponVisual tells whether the item data authored a weapon look at all.
/// </summary>
public readonly record struct ItemVisualSpec
{
    public ItemVisualSpec()
    {
    }

    public WeaponShapeKind ShapeKind { get; init; } = WeaponShapeKind.Sword;
    public float BladeLengthScale { get; init; } = 1f;
    public float BladeWidthScale { get; init; } = 1f;
    public bool HasWeaponVisual { get; init; }
}
