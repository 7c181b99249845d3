/*
 * Classifies physics body names by ordinal prefix into a body kind and, for agents, players and
 * towers, a numeric id. It also groups kinds into those with a logical lifecycle and arena
 * statics. The specific prefixes are tested before the bare "Phys" prefix, so they take priority
 * over the generic match.
 */
using System;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

internal static class PhysicsBodyAudit
{
    private const string AgentPrefix = "PhysAgent_";
    private const string PlayerPrefix = "PhysPlayer_";
    private const string TowerPrefix = "PhysTower_";
    private const string WallPrefix = "PhysWall_";
    private const string CoverPrefix = "PhysCover_";
    private const string PhysPrefix = "Phys";

    internal static bool HasLogicalLifecycle(PhysicsBodyKind kind) =>
        kind is PhysicsBodyKind.Agent or PhysicsBodyKind.Player or PhysicsBodyKind.Tower;

    internal static bool IsArenaStaticKind(PhysicsBodyKind kind) =>
        kind is PhysicsBodyKind.Wall or PhysicsBodyKind.Cover;

    /// <summary>
    /// Returns true when the name is recognised. Kind and id are reset first, so a false result
    /// leaves Unknown and 0.
    /// </summary>
    internal static bool TryParseName(string name, out PhysicsBodyKind kind, out int id)
    {
        kind = PhysicsBodyKind.Unknown;
        id = 0;

        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        int prefixLength;

        if (name.StartsWith(AgentPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Agent;
            prefixLength = AgentPrefix.Length;
        }
        else if (name.StartsWith(PlayerPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Player;
            prefixLength = PlayerPrefix.Length;
        }
        else if (name.StartsWith(TowerPrefix, StringComparison.Ordinal))
        {
            kind = PhysicsBodyKind.Tower;
            prefixLength = TowerPrefix.Length;
        }
        else if (name.StartsWith(WallPrefix, StringComparison.Ordinal))
        {
            // Wall and Cover names succeed without reading any numeric suffix, so their id stays
            // 0.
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
            // Any other name starting with "Phys" counts as recognised but stays Unknown. Names
            // without that prefix fail.
            kind = PhysicsBodyKind.Unknown;
            return true;
        }
        else
        {
            return false;
        }

        // Parses only the text after the prefix: "PhysAgent_12" yields id 12. "PhysAgent_x"
        // returns false while kind remains Agent.
        return int.TryParse(name.AsSpan(prefixLength), out id);
    }
}
