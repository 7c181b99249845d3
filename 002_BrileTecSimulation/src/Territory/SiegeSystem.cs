/*
 * Holds siege assets in registration order and removes those whose Health has reached zero or
 * below.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Territory;

public sealed class SiegeSystem
{
    private readonly List<SiegeAsset> _assets = new();
    public IReadOnlyList<SiegeAsset> Assets => _assets;

    public void RegisterAsset(SiegeAsset asset) => _assets.Add(asset);

    public void ClearResolvedAssets() => _assets.RemoveAll(a => a.Health <= 0f);
}
