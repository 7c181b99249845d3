namespace BrileTec.Shared.Physics
{
    /// <summary>
    /// Types of entities in the world.
    /// </summary>
    public enum EntityType
    {
        /// <summary>
        /// No explicit values, so members are numbered from 0 in declaration order; inserting a
        /// member shifts every later value.
        /// </summary>
        Player,
        AIAgent,
        Tower,
        Projectile
    }
}
