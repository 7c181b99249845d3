/*
 * Checks procedural creature content: the spec linter on a valid and an invalid spec, seeded part
 * variation of a loaded spec, and scatter planning. GoodSpec is shared by the linter and loader
 * tests.
 */
using System.Text.Json;
using BrileTec.Shared.Procedural;

namespace BrileTec.Shared.Tests;

public class ProceduralTests
{
    /// <summary>
    /// A minimal valid spec with two parts, each having a primitive, a bone and a three-number
    /// size. The second part also sets a colour offset.
    /// </summary>
    private const string GoodSpec = """
        { "specVersion": 1, "id": "wolf_pack", "rigId": "wolf", "motionStyle": "creature", "seed": 5,
          "parts": [ { "id": "mane", "primitive": "capsule", "bone": "neck", "size": [0.2, 0.3, 0.2] },
                     { "id": "tuft", "primitive": "sphere", "bone": "tail", "size": [0.1, 0.1, 0.1], "colorOffset": 20 } ] }
        """;

    [Fact]
    public void LinterPassesAGoodSpecAndReportsCodesForABadOne()
    {
        using var good = JsonDocument.Parse(GoodSpec);
        Assert.True(CreatureSpecLinter.Validate(good.RootElement).Ok);

        // Each fault yields one error code, in field order: version, empty id, unknown primitive,
        // unknown bone, then a size vector with only two numbers.
        using var bad = JsonDocument.Parse("""
            { "specVersion": 2, "id": "", "rigId": "wolf",
              "parts": [ { "id": "x", "primitive": "pyramid", "bone": "l_hand", "size": [1, 1] } ] }
            """);
        var codes = CreatureSpecLinter.Validate(bad.RootElement).Errors.Select(e => e.Code).ToArray();
        Assert.Equal(new[] { "E_BAD_VERSION", "E_EMPTY_ID", "E_BAD_PRIMITIVE", "E_UNKNOWN_BONE", "E_BAD_VECTOR" }, codes);
    }

    [Fact]
    public void VariationIsDeterministicForASeed()
    {
        Assert.True(CreatureSpecLoader.TryLoad(GoodSpec, null, out var spec, out _));

        // The same seed gives equal parts and a different seed gives different parts. Applying the
        // spec's own seed returns the very same instance.
        var first = CreatureVariation.Apply(spec!, 1234);
        var again = CreatureVariation.Apply(spec!, 1234);
        var other = CreatureVariation.Apply(spec!, 99);

        Assert.Equal(first.Parts, again.Parts);
        Assert.NotEqual(first.Parts, other.Parts);
        Assert.Same(spec, CreatureVariation.Apply(spec!, spec!.Seed));
    }

    [Fact]
    public void ScatterPlanIsDeterministicPerArena()
    {
        // Identical arguments give an equal plan, and flipping the signs of the first two
        // arguments gives a different one.
        var plan = EnvironmentScatterPlanner.Plan(100f, -40f, 140f);

        Assert.NotEmpty(plan);
        Assert.Equal(plan, EnvironmentScatterPlanner.Plan(100f, -40f, 140f));
        Assert.NotEqual(plan, EnvironmentScatterPlanner.Plan(-100f, 40f, 140f));
    }
}
