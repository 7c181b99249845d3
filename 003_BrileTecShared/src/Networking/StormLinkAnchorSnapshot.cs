namespace BrileTec.Shared.Networking;

/// <summary>
/// The anchor of a storm link. Kind discriminates: <see cref="KindEntity"/>
/// refers to an entity, <see cref="KindPoint"/> to a world position (X, Z).
/// <see cref="None"/> (Kind 0) carries no anchor.
/// </summary>
public readonly record struct StormLinkAnchorSnapshot(
    byte Kind,
    int EntityId,
    float X,
    float Z,
    bool HitEnemy)
{
    /// <summary>
    /// Kind 0 means no anchor; IsSet relies only on Kind, not on the other fields.
    /// </summary>
    public const byte KindNone = 0;
    public const byte KindEntity = 1;
    public const byte KindPoint = 2;

    /// <summary>
    /// All fields are zeroed, so two None values compare equal under record equality.
    /// </summary>
    public static StormLinkAnchorSnapshot None => new(KindNone, 0, 0f, 0f, false);

    public bool IsSet => Kind != KindNone;
}

/// <summary>
/// A storm link jump toward an entity; FromWire tells whether it was received
/// from the network.
/// </summary>
public readonly record struct StormLinkJumpSnapshot(int EntityId, bool FromWire);
