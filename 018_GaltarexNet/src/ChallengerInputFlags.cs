namespace Galtarex.Net;

/// <summary>The held and pressed buttons carried in a ChallengerInput body.</summary>
[Flags]
public enum ChallengerInputFlags : byte
{
    None = 0,

    /// <summary>Run instead of walk (held).</summary>
    Sprint = 1,

    /// <summary>Jump (pressed).</summary>
    Jump = 2,

    /// <summary>A basic attack toward the input's attack direction (pressed).</summary>
    AttackCommand = 4,
}
