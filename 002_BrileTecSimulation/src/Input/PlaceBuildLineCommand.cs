namespace BrileTec.Simulation.Input;

/// <summary>
/// Client→server input: place a line of building units on the build grid from
/// StartGridX/Z to EndGridX/Z with the given rotation.
/// </summary>
public sealed class PlaceBuildLineCommand : IOrderedCommand
{
    /// <summary>
    /// The grid endpoints are taken as given; the line between them and the cells it covers are
    /// worked out by the handler.
    /// </summary>
    public PlaceBuildLineCommand(int tick, int playerId, int templateId, int startGridX, int startGridZ, int endGridX, int endGridZ, int rotation, bool useFastBuild = false, int commandId = 0)
    {
        Tick = tick; PlayerId = playerId; TemplateId = templateId;
        StartGridX = startGridX; StartGridZ = startGridZ;
        EndGridX = endGridX; EndGridZ = endGridZ; Rotation = rotation;
        UseFastBuild = useFastBuild; CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public int TemplateId { get; }
    public int StartGridX { get; }
    public int StartGridZ { get; }
    public int EndGridX { get; }
    public int EndGridZ { get; }
    public int Rotation { get; }
    /// <summary>
    /// UseFastBuild is a request flag only; whether it is honoured is decided when the command is
    /// applied.
    /// </summary>
    public bool UseFastBuild { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}
