// Stands in for BulletSharp (shipped inside Stride.Physics): contact-point callbacks. No contacts are ever detected here.
using Stride.Core.Mathematics;

namespace BulletSharp;

public delegate void ContactProcessedEventHandler(ManifoldPoint cp, CollisionObject body0, CollisionObject body1);

/// <summary>Holds the contact handlers Bullet would call for each contact point it processes.</summary>
public static class PersistentManifold
{
    private static ContactProcessedEventHandler? _contactProcessed;

    public static event ContactProcessedEventHandler? ContactProcessed
    {
        add => _contactProcessed += value;
        remove => _contactProcessed -= value;
    }
}

public class CollisionObject
{
    public object? UserObject { get; set; }
}

/// <summary>A native Bullet vector: its value in Stride's type.</summary>
public struct BtVector3
{
    public Vector3 value;
}

public class ManifoldPoint
{
    public BtVector3 m_positionWorldOnA;
    public BtVector3 m_positionWorldOnB;
    public BtVector3 m_normalWorldOnB;
}
