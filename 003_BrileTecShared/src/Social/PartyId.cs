namespace BrileTec.Shared.Social;

/// <summary>
/// A party's 64-bit id, as carried by the party commands. Ids start at 1, so 0 (the default)
/// means no party.
/// </summary>
public readonly record struct PartyId(long Value)
{
    public bool IsValid => Value > 0;
}
