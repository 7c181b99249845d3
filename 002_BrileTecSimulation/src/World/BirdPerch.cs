using System.Numerics;

namespace BrileTec.Simulation.World;

/// A resting seat on an arena tree's twig.
public readonly record struct BirdPerch(
    int ArenaIndex,
    int TreeIndex,
    int Branch,
    Vector3 Position,
    float Heading);
