namespace BrileTec.Shared.Networking;

/// <summary>Decides which NPC interactions the cart scene currently allows.</summary>
public static class LastCartInteractionPolicy
{
    // Without a scene every NPC is allowed. Outside the peace walk, while fewer
    // than two endpoints are placed, the matching spare NPC stays available;
    // otherwise the current target decides.
    public static bool Allows(LastCartSceneSnapshot? scene, int npcId)
    {
        // With zero endpoints placed only 990008 qualifies here, with one only 990009, and with
        // two or more neither.
        var allowedWithoutTarget = scene is null
            || (scene.DefensePhase != LastCartDefensePhase.None && scene.EndpointsPlaced < 2 &&
                npcId == (scene.EndpointsPlaced == 0 ? LastCartDefense.EndpointAId : LastCartDefense.EndpointBId));
        // A null scene returns true before the switch. Target kinds not listed allow no NPC.
        return allowedWithoutTarget || scene?.TargetKind switch
        {
            LastCartTargetKind.Look => npcId == LastCartRoute.PellId,
            LastCartTargetKind.FetchWedge => npcId == 990004,
            LastCartTargetKind.ReturnWedge => npcId == 990007,
            LastCartTargetKind.Quiver => npcId == 990005,
            LastCartTargetKind.Gate => npcId == LastCartRoute.MarenId,
            LastCartTargetKind.PrepareDefense => npcId == LastCartRoute.PellId,
            _ => false
        };
    }
}
