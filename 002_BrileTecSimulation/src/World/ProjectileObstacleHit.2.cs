using System.Numerics;

namespace BrileTec.Simulation.World;

// First blocking-surface contact a projectile hit-test cares about: just the entry distance
// along the travel ray, the contact point there, and that surface's outward normal.
public readonly record struct ProjectileObstacleHit(
    // Distance along the travel ray (the ray's own origin parameter space) at which the
    // ray first contacted this obstacle's blocking surface.
    float EntryT,

    // World-space point of that first contact.
    Vector3 SurfacePosition,

    // That blocking surface's outward normal.
    Vector3 Normal
);
