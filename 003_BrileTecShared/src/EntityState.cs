/*
 * Lists an entity's lifecycle states: Active, Despawning and Removed.
 */
namespace BrileTec.Shared;

public enum EntityState
{
    Active,
    Despawning,
    Removed
}
