/*
 * Mutable record of one caravan's owner, route, insurance flag, dispatch tick and item stacks.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Economy;

public sealed class CaravanManifest
{
    public int CaravanId
    {
        get;
        set;
    }

    public int OwnerClanId
    {
        get;
        set;
    }

    public int RouteId
    {
        get;
        set;
    }

    public bool IsInsured
    {
        get;
        set;
    }

    public int DispatchTick
    {
        get;
        set;
    }

    /// <summary>
    /// Get-only, so the dictionary can't be replaced, but its entries stay editable.
    /// </summary>
    public Dictionary<int, int> ItemStacks { get; } = new();
}
