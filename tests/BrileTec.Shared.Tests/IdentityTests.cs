/*
 * Checks that character names are trimmed and that inner runs of whitespace, tabs included,
 * collapse to one space. A one-character name, a punctuation mark, a leading underscore and a
 * reserved word each yield their own reason code, and an all-space name normalizes to empty.
 */
using BrileTec.Shared.Identity;

namespace BrileTec.Shared.Tests;

public class IdentityTests
{
    [Fact]
    public void NormalizeCollapsesSpacingAndRefusesBadNames()
    {
        var name = CharacterNamePolicy.Normalize("  Rin \t Vale ");

        Assert.True(name.IsValid);
        Assert.Equal("Rin Vale", name.Value);
        Assert.Equal(CharacterNamePolicy.ReasonLength, CharacterNamePolicy.Normalize("R").Reason);
        Assert.Equal(CharacterNamePolicy.ReasonCharset, CharacterNamePolicy.Normalize("Rin!").Reason);
        Assert.Equal(CharacterNamePolicy.ReasonEdge, CharacterNamePolicy.Normalize("_Rin").Reason);
        Assert.Equal(CharacterNamePolicy.ReasonReserved, CharacterNamePolicy.Normalize("Admin-Rin").Reason);
        Assert.Equal(string.Empty, CharacterNamePolicy.Normalize("   ").Value);
    }
}
