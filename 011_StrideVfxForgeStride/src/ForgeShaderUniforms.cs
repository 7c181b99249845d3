/*
 * Reads the literal `stage` defaults from each custom shader's embedded SDSL source and caches
 * them by effect name. The cached values are pushed into every pass of a material. `Inspect` loads
 * and parses a shader once. `Apply` then sets each parsed default under the key
 * "effectName.uniformName". The two palette methods instead write fixed colours to named keys of
 * the dissolve and portal shaders.
 */
using Stride.Core;
using Stride.Core.Collections;
using Stride.Core.Mathematics;
using Stride.Rendering;
using StrideVfxForge.Core;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace StrideVfxForge.Stride;

/// <summary>
/// Reads each custom shader's surface-exposed defaults (its <c>stage</c> consts),
/// so a fresh stream shows the authored look and the inspector reflects what the
/// GPU actually renders instead of a parallel hand-written default table.
/// </summary>
public static partial class ForgeShaderUniforms
{
    /// <summary>
    /// Caches per effect name, including empty results for shaders with no embedded source, so each
    /// resource is parsed at most once per name stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, VfxParameterValue>>
        Defaults = new(StringComparer.Ordinal);

    /// <summary>Surface-exposed uniforms of a compiled custom shader and their defaults.</summary>
    public static IReadOnlyDictionary<string, VfxParameterValue> Inspect(string effectName)
        => Defaults.GetOrAdd(effectName, name =>
        {
            // The shader's <name>.sdsl is read from the embedded resources, so the inspector can
            // reflect the surface-exposed uniforms without constructing a Material.
            using var stream = typeof(ForgeShaderUniforms).Assembly.GetManifestResourceStream(
                "StrideVfxForge.Stride.Assets.Shaders." + name + ".sdsl");
            // A missing resource parses an empty string and returns an empty dictionary rather
            // than throwing.
            return Parse(stream is null ? string.Empty : new StreamReader(stream).ReadToEnd());
        });

    /// <summary>
    /// Matches lines such as "stage float Speed = 1.5f;", capturing the type, the name and
    /// everything up to the first semicolon as the literal.
    /// </summary>
    [GeneratedRegex(@"^\s*stage\s+(float[234]?|int|bool)\s+(\w+)\s*=\s*([^;]+);", RegexOptions.Multiline)]
    private static partial Regex LiteralUniform();

    /// <summary>
    /// Extracts literal-defaulted surface uniforms from SDSL source. Public defaults
    /// are always written as <c>stage &lt;type&gt; &lt;name&gt; = &lt;literal&gt;;</c>;
    /// non-literal initializers are skipped rather than guessed at.
    /// </summary>
    internal static IReadOnlyDictionary<string, VfxParameterValue> Parse(string source)
    {
        var result = new Dictionary<string, VfxParameterValue>(StringComparer.Ordinal);
        foreach (Match m in LiteralUniform().Matches(source))
        {
            // In that example the groups are "float", "Speed" and "1.5f".
            string type = m.Groups[1].Value, name = m.Groups[2].Value, literal = m.Groups[3].Value.Trim();
            // A `bool` or `int` literal that fails to parse falls into the float branch, matches
            // none of the float types there, and is dropped.
            if (type == "bool" && bool.TryParse(literal, out bool b)) result[name] = VfxParameterValue.Bool(b);
            else if (type == "int" && int.TryParse(literal, CultureInfo.InvariantCulture, out int i))
                result[name] = VfxParameterValue.Int(i);
            else
            {
                // The text between the first '(' and the last ')' is kept, e.g. "float3(0.1, 0.2f,
                // 0.3)" gives "0.1, 0.2f, 0.3"; a bare scalar such as "0.5" is used whole.
                string args = literal.Contains('(') ? literal[(literal.IndexOf('(') + 1)..literal.LastIndexOf(')')]
                    : literal;
                // Non-numeric or non-finite parts are skipped, so "float3(x, 1, 2)" yields two
                // numbers and no entry.
                var nums = new List<float>();
                foreach (string part in args.Split(','))
                    if (float.TryParse(part.Trim().TrimEnd('f'), CultureInfo.InvariantCulture, out float f) &&
                        float.IsFinite(f))
                        nums.Add(f);
                // An entry is stored only when the count matches the declared width, e.g. three
                // numbers for `float3`.
                if (type == "float" && nums.Count == 1) result[name] = VfxParameterValue.Float(nums[0]);
                if (type == "float2" && nums.Count == 2) result[name] = VfxParameterValue.Vector2(new VfxVec2(nums[0], nums[1]));
                if (type == "float3" && nums.Count == 3) result[name] = VfxParameterValue.Vector3(new VfxVec3(nums[0], nums[1], nums[2]));
                // Four-component values are stored as colours in R, G, B, A order.
                if (type == "float4" && nums.Count == 4) result[name] = VfxParameterValue.Color(new VfxColor(nums[0], nums[1], nums[2], nums[3]));
            }
        }
        // The wrapper stops callers from changing the cached dictionary.
        return new ReadOnlyDictionary<string, VfxParameterValue>(result);
    }

    /// <summary>Applies a custom shader's parsed defaults to a generated custom material.</summary>
    internal static void Apply(Material material, string effectName)
    {
        foreach ((string name, VfxParameterValue value) in Inspect(effectName))
        {
            // Keys are qualified by effect name, e.g. effect "Foo" and uniform "Speed" give
            // "Foo.Speed".
            string key = effectName + "." + name;
            // Every pass gets the same value, so multi-pass materials stay consistent.
            foreach (MaterialPass pass in material.Passes)
                switch (value.Type)
                {
                    case VfxParameterType.Float:
                        pass.Parameters.Set(new ValueParameterKey<float>(key), value.FloatValue);
                        break;
                    case VfxParameterType.Int:
                        pass.Parameters.Set(new ValueParameterKey<int>(key), value.IntValue);
                        break;
                    case VfxParameterType.Bool:
                        pass.Parameters.Set(new ValueParameterKey<bool>(key), value.BoolValue);
                        break;
                    case VfxParameterType.Vector2:
                        pass.Parameters.Set(new ValueParameterKey<Vector2>(key),
                            new Vector2(value.Vector2Value.X, value.Vector2Value.Y));
                        break;
                    case VfxParameterType.Vector3:
                        pass.Parameters.Set(new ValueParameterKey<Vector3>(key),
                            new Vector3(value.Vector3Value.X, value.Vector3Value.Y, value.Vector3Value.Z));
                        break;
                    // A parsed `float4` colour is set as a `Vector4` key, matching the shader's
                    // declared type.
                    case VfxParameterType.Color:
                        pass.Parameters.Set(new ValueParameterKey<Vector4>(key),
                            new Vector4(value.ColorValue.R, value.ColorValue.G, value.ColorValue.B, value.ColorValue.A));
                        break;
                }
        }
    }

    /// <summary>Applies the Forge Dissolve house family (Flame / Frost / Arc palettes).</summary>
    internal static void ApplyDissolvePalette(Material material, string palette)
    {
        (Vector3 baseTint, Vector3 edgeColor) = palette switch
        {
            "freeze" => (new Vector3(0.10f, 0.32f, 0.45f), new Vector3(0.40f, 0.78f, 0.92f)),
            "arc" => (new Vector3(0.19f, 0.10f, 0.38f), new Vector3(0.64f, 0.42f, 0.90f)),
            _ => (new Vector3(0.28f, 0.065f, 0.018f), new Vector3(0.95f, 0.32f, 0.055f)),
        };
        // "freeze" and "arc" select their palettes; any other string, including an unknown one,
        // gets the flame colours.
        foreach (MaterialPass pass in material.Passes)
        {
            pass.Parameters.Set(new ValueParameterKey<Vector3>("ForgeDissolveFamilyShader.BaseTint"), baseTint);
            pass.Parameters.Set(new ValueParameterKey<Vector3>("ForgeDissolveFamilyShader.EdgeColor"), edgeColor);
        }
    }

    /// <summary>Applies the Forge Portal Warp ellipse colors.</summary>
    internal static void ApplyPortalPalette(Material material, VfxColor core, VfxColor rim)
    {
        // Only RGB reaches the shader; the alpha of both colours is dropped.
        foreach (MaterialPass pass in material.Passes)
        {
            pass.Parameters.Set(new ValueParameterKey<Vector3>("ForgePortalWarpShader.CoreColor"),
                new Vector3(core.R, core.G, core.B));
            pass.Parameters.Set(new ValueParameterKey<Vector3>("ForgePortalWarpShader.RimColor"),
                new Vector3(rim.R, rim.G, rim.B));
        }
    }
}
