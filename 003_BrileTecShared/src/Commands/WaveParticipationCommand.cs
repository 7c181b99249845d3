using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Joins or leaves a wave encounter. Start applies to no specific encounter and carries an id of
/// 0.
/// </summary>
public struct WaveParticipationCommand : IGameCommand, IDeterministicSerializable
{
    public int PlayerId { get; private set; }
    public int EncounterId { get; private set; }
    public WaveParticipationAction Action { get; private set; }

    public WaveParticipationCommand(int playerId, int encounterId, WaveParticipationAction action)
    {
        PlayerId = playerId;
        EncounterId = encounterId;
        Action = action;
        Validate();
    }

    private void Validate()
    {
        // Action is compared as a byte, so only values 0..2 pass. Start needs EncounterId 0,
        // and every other action needs a positive id.
        if (PlayerId <= 0 || (byte)Action > 2
            || (Action == WaveParticipationAction.Start ? EncounterId != 0 : EncounterId <= 0))
            throw new ArgumentException("Invalid wave participation request.");
    }

    /// <summary>
    /// Version 1 byte, action 1 byte, player 4 bytes and encounter 4 bytes.
    /// </summary>
    public int GetSerializedSize() => 10;

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        DeterministicSerializer.WriteByte(buffer, ref offset, 1);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, EncounterId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // The payload must be exactly 10 bytes. Short or padded packets are rejected.
        if (buffer.Length - offset != 10
            || DeterministicSerializer.ReadByte(buffer, ref offset) != 1)
            throw new ArgumentException("Unsupported wave participation payload.");
        Action = (WaveParticipationAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        EncounterId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Validate();
    }
}
