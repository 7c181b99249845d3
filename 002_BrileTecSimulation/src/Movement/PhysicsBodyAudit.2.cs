/*
 * Classifies physics body names by fixed ordinal prefixes into a PhysicsBodyKind and, for agent,
 * player and tower bodies, an integer id parsed from the rest of the name. Two predicates group
 * the kinds: agent, player and tower have a logical lifecycle, while wall and cover are arena
 * statics.
 */
using System;

namespace BrileTec.Simulation.Movement;

internal static class PhysicsBodyAudit
{
    private const string AgentPrefix = "PhysAgent_";
    private const string PlayerPrefix = "PhysPlayer_";
    private const string TowerPrefix = "PhysTower_";
    private const string WallPrefix = "PhysWall_";
    private const string CoverPrefix = "PhysCover_";
    /// <summary>
    /// This prefix begins every other prefix, so it has to be tested last in TryParseName or it
    /// would match all body names.
    /// </summary>
    private const string PhysPrefix = "Phys";

    internal static bool HasLogicalLifecycle(PhysicsBodyKind kind)
    {
        return kind switch
        {
            PhysicsBodyKind.Agent => true,
            PhysicsBodyKind.Player => true,
            PhysicsBodyKind.Tower => true,
            _ => false,
        };
    }

    internal static bool IsArenaStaticKind(PhysicsBodyKind kind)
    {
        return kind is PhysicsBodyKind.Wall or PhysicsBodyKind.Cover;
    }

    /// <summary>
    /// Wall, cover and other Phys names return true with id left at 0; for the id-bearing kinds the
    /// result is whether the suffix parses, e.g. "PhysAgent_42" gives Agent, 42, true, while
    /// "PhysAgent_x" gives Agent, 0, false.
    /// </summary>
    internal static bool TryParseName(string name, out PhysicsBodyKind kind, out int id)
    {
        kind = PhysicsBodyKind.Unknown;
        id = 0;
        if (string.IsNullOrEmpty(name))
            return false;

        int offset;
        if (name.StartsWith(AgentPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Agent;
            offset = AgentPrefix.Length;
        }
        else if (name.StartsWith(PlayerPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Player;
            offset = PlayerPrefix.Length;
        }
        else if (name.StartsWith(TowerPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Tower;
            offset = TowerPrefix.Length;
        }
        else if (name.StartsWith(WallPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Wall;
            return true;
        }
        else if (name.StartsWith(CoverPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Cover;
            return true;
        }
        else if (name.StartsWith(PhysPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Unknown;
            return true;
        }
        else
        {
            return false;
        }

        // The suffix is parsed with the default integer style, so a leading sign or surrounding
        // whitespace is accepted.
        return int.TryParse(name.AsSpan(offset), out id);
    }
}
