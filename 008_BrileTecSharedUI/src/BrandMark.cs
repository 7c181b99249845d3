/*
 * Declares the nested Layer record, which pairs a color with a point array and an index array.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI
{
    /// <summary>
    /// ランチャー起動器と主要認証画面で共有する幾何学ロゴ。装飾画像へ依存せず、高解像度でも輪郭を保ちます。
    /// </summary>
    public static partial class BrandMark
    {
        private sealed record Layer(Vector4 Color, Vector2[] Points, int[] Indices);
    }
}
