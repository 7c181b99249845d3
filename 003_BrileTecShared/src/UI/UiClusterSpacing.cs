/*
 * Collects shared UI spacing, inset and size constants, grouped by area into nested static
 * classes, and pairs some of them into Vector2 padding and spacing values. Everything is a
 * compile-time constant except the Vector2 properties, which build a new vector on each read.
 */
using System.Numerics;

namespace BrileTec.Shared.UI;

public static class UiClusterSpacing
{
    public const float ViewportEdgeMargin = 12f;
    public const float CornerStackGap = 8f;
    public const float OuterInset = 14f;
    public const float FramedSectionPadding = 12f;
    public const float NormalSectionGap = 10f;
    public const float RowGap = 7f;
    public const float CompactGap = 6f;
    public const float FooterGap = 8f;
    public const float WindowContentInsetX = 20f;
    public const float WindowContentInsetY = 16f;
    public const float TransientPlateInsetX = 13f;
    public const float TransientPlateInsetY = 8f;
    public const float PopupContentInsetX = 14f;
    public const float PopupContentInsetY = 12f;

    public static class RuntimeLogMetrics
    {
        public const float ToolbarWideLayoutThreshold = 440f;
        public const float ToolbarFormGridMinColumnWidth = 180f;
        public const float ToolbarActionRowStackThreshold = 420f;
        public const float MinStatusTextWrapWidth = 160f;
    }

    public static class HostMenuMetrics
    {
        public const float SegmentedButtonMinWidth = 88f;
        public const float SegmentedButtonMinHeight = 28f;
    }

    public static class OperatorMetrics
    {
        public const float MinTabButtonWidth = 94f;
        public const float MinActionButtonHeight = 30f;
    }

    public static class PaddingRatios
    {
        public const float Compact = .25f;
        public const float Standard = .35f;
        public const float Roomy = .55f;
        public const float Wide = .75f;
    }

    public static class SlotMetrics
    {
        public const float MinSize = 60f;
        public const float BaseSize = 68f;
        public const float MaxSize = 76f;
        /// <summary>
        /// Fixed at BaseSize, 68, which lies between MinSize (60) and MaxSize (76).
        /// </summary>
        public const float UnifiedSlotSize = BaseSize;
        public const float SurfaceInset = .5f;
        public const float BadgeInset = 5f;
        public const float IconInset = 9f;
        public const float RarityRingInset = 2f;
        public const float RarityRingThickness = 1f;
        public const float PlateFraction = .84f;
        public const float IconTextureInsetFraction = .06f;
        public const float QuantityBaselineOffset = 22f;
        public const float FooterBaselineInset = 3f;
    }

    /// <summary>
    /// Each padding property pairs an X inset with its matching Y inset: the window gives (20, 16),
    /// the popup (14, 12) and the transient plate (13, 8).
    /// </summary>
    public static Vector2 WindowPadding => new(WindowContentInsetX, WindowContentInsetY);
    public static Vector2 PopupPadding => new(PopupContentInsetX, PopupContentInsetY);
    public static Vector2 TransientPlatePadding => new(TransientPlateInsetX, TransientPlateInsetY);
    /// <summary>
    /// Uses the same value on both axes, giving (12, 12).
    /// </summary>
    public static Vector2 SectionPadding => new(FramedSectionPadding, FramedSectionPadding);
    /// <summary>
    /// X is the section gap and Y the row gap, giving (10, 7).
    /// </summary>
    public static Vector2 WindowItemSpacing => new(NormalSectionGap, RowGap);
}
