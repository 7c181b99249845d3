/*
 * Maps byte archetype ids to a body scale and a collision radius derived from that scale. Ids
 * Swift through Veteran use fixed scales. Boss and Overlord read static fields that
 * SetBossBodyScales can replace. Any other id, including Standard, falls back to 1.
 */
using System.Runtime.InteropServices;

namespace BrileTec.Shared.Physics;

/// <summary>
/// Wire values and body-scale mapping for Gear Lab enemy archetypes
/// (Standard=0 .. Overlord=7).
/// </summary>
public static class AgentArchetypes
{
    public const byte Standard = 0;
    public const byte Swift = 1;
    public const byte Brute = 2;
    public const byte Skirmisher = 3;
    public const byte Elite = 4;
    public const byte Veteran = 5;
    public const byte Boss = 6;
    public const byte Overlord = 7;

    /// <summary>
    /// These are process-wide statics, so a SetBossBodyScales call changes what every later Boss
    /// and Overlord resolve returns.
    /// </summary>
    static float s_bossBodyScale = 1.30f;
    static float s_overlordBodyScale = 1.34f;

    /// <summary>
    /// Overrides the Boss/Overlord body scales used at runtime.
    /// </summary>
    public static void SetBossBodyScales(float bossScale, float overlordScale)
    {
        s_bossBodyScale = bossScale;
        s_overlordBodyScale = overlordScale;
    }

    public static float ResolveBodyScale(byte archetypeId)
    {
        return archetypeId switch
        {
            Swift => 88f / 100f,
            Brute => 118f / 100f,
            Skirmisher => 94f / 100f,
            Elite => 108f / 100f,
            Veteran => 106f / 100f,
            Boss => s_bossBodyScale,
            Overlord => s_overlordBodyScale,
            _ => 1f,
        };
    }

    public static float ResolveCollisionRadius(byte archetypeId)
    {
        // The radius is half the body scale, so Brute gives 0.5 × 1.18 = 0.59 and an unlisted id
        // gives 0.5.
        return 0.5f * ResolveBodyScale(archetypeId);
    }
}
