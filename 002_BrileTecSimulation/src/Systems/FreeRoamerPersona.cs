/*
 * Holds fixed identity data for one free-roaming persona.
 */
namespace BrileTec.Simulation.Systems;

public readonly record struct FreeRoamerPersona(
    byte PersonaId,
    string Name,
    byte GroupId,
    int CreatureId,
    byte ArchetypeId);
