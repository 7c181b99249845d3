/*
 * Keeps the UISkinProfile it was constructed with and records the style scale and DPI scale last
 * applied, both starting at 1, along with whether a style has been initialized.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI
{
    /// <summary>
    /// UISkinProfile → ImGuiStyle + ImGuiIOPtr.Fonts。
    /// </summary>
    public sealed class ImGuiSkinApplicator
    {
        private readonly UISkinProfile _profile;
        private bool _styleInitialized;
        private float _appliedStyleScale = 1f;

        // 最後にスタイルを適用した時点の実行時 DPI スケール。
        private float _appliedDpiScale = 1f;

        public ImGuiSkinApplicator(UISkinProfile profile)
        {
            _profile = profile;
        }

        public UISkinProfile Profile => _profile;
        public float LastAppliedDpiScale => _appliedDpiScale;
    }
}
