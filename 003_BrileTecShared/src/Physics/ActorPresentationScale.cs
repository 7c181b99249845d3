using BrileTec.Shared.Identity;

namespace BrileTec.Shared.Physics;

/// <summary>
/// Deterministic 0.96-1.04x body size per actor instance. Never
/// <c>UnityEngine.Random</c> — every client running the same id must agree.
/// </summary>
public static class ActorPresentationScale
{
    /// <summary>
    /// Pure integer hashing keeps the result identical on every machine for the same id.
    /// </summary>
    public static float Instance(int entityId)
    {
        // unchecked lets the multiply wrap instead of throwing in checked builds.
        uint hash = unchecked((uint)(entityId * 747796405 + 2891336453));
        hash = (hash >> (int)((hash >> 28) + 4) ^ hash) * 277803737u;
        hash = (hash >> 22) ^ hash;
        // The low 16 bits map to 0..1; 0xFFFF gives exactly 1.0, so the range 0.96..1.04 is
        // inclusive.
        float fraction = (hash & 0xFFFF) / 65535f;
        return 0.96f + fraction * 0.08f;
    }

    public static float Humanoid(int entityId, byte archetypeId) =>
        Instance(entityId) * AgentArchetypes.ResolveBodyScale(archetypeId);

    /// <summary>
    /// A set appearance replaces the hashed scale entirely instead of multiplying it.
    /// </summary>
    public static float Player(int entityId, CharacterAppearance appearance) =>
        appearance.IsSet ? appearance.BodyScale : Instance(entityId);
}
