using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>
/// A client command: a struct whose deterministic payload bytes travel inside
/// GameCommandEnvelopeV2 (Serialize, Deserialize and GetSerializedSize).
/// </summary>
public interface IGameCommand : IDeterministicSerializable
{
}
