namespace Galtarex.Match.Pilots;

/// <summary>
/// One tick of a champion's mind, in the vocabulary the creator's graph runs in: where to go, whether
/// to hold Run, whether to attack and where, and which cast to release and where.
///
/// This is deliberately the shape of an input frame, because a pilot does not get to invent tactics
/// the human could not perform.
/// </summary>
public readonly record struct PilotIntent(
    float MoveX,
    float MoveZ,
    bool Run,
    bool Attack,
    float AttackX,
    float AttackZ,
    int CastSlot,
    float CastX,
    float CastZ)
{
    /// <summary>Stands still and does nothing: the conservative floor before a graph writes an answer.</summary>
    public static readonly PilotIntent Idle = new(0f, 0f, false, false, 0f, 0f, -1, 0f, 0f);
}
