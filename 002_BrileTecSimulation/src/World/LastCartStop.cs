namespace BrileTec.Simulation.World;

/// <summary>
/// Story steps of the Last Cart scene, as numbered by the checkpoint ledger (see
/// LastCartSceneDirector.Step). Steps 7 and 8 are the two escort pushes between the fray trap and
/// the link head and have no stop of their own.
/// </summary>
public enum LastCartStop
{
    Departure = 0,
    ExtraArms = 1,
    RoadWrecks = 2,
    FieldSupplies = 3,
    HillTraps = 4,
    LooseCrates = 5,
    FrayTrap = 6,
    LinkHead = 9,
    Complete = 10,
}
