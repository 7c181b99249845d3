/*
 * Four command structs convert small settings payloads to bytes and back through
 * DeterministicSerializer, advancing a shared offset that is passed by ref. Three of them carry
 * one bool each, stored as a single byte. SetAgentModelSettingsCommand writes a provider byte, a
 * model string and two ints. Deserialize must read them in the same order, and its size changes
 * with the length of the string.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands
{
    /// <summary>
    /// Boolean-payload command.
    /// </summary>
    public struct AdminVisionCommand : IGameCommand
    {
        public AdminVisionCommand(bool active) => Active = active;

        public bool Active { get; private set; }

        /// <summary>
        /// Writes the flag as 1 or 0 in one byte and moves offset past it. Deserialize treats any
        /// nonzero byte as true, so a byte of 2 or 255 also reads back as active.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteByte(buffer, ref offset, Active ? (byte)1 : (byte)0);
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => Active = DeterministicSerializer.ReadByte(buffer, ref offset) != 0;
        /// <summary>
        /// Fixed at 1 to match the single byte that Serialize writes.
        /// </summary>
        public int GetSerializedSize() => 1;
    }

    /// <summary>
    /// Uses the same one-byte layout as AdminVisionCommand. Only the struct type tells the two
    /// payloads apart.
    /// </summary>
    public struct CameraInterestModeCommand : IGameCommand
    {
        public CameraInterestModeCommand(bool extended) => Extended = extended;

        public bool Extended { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteByte(buffer, ref offset, Extended ? (byte)1 : (byte)0);
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => Extended = DeterministicSerializer.ReadByte(buffer, ref offset) != 0;
        public int GetSerializedSize() => 1;
    }

    /// <summary>
    /// Uses the same one-byte bool layout as the two commands above.
    /// </summary>
    public struct GodModeCommand : IGameCommand
    {
        public GodModeCommand(bool active) => Active = active;

        public bool Active { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteByte(buffer, ref offset, Active ? (byte)1 : (byte)0);
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => Active = DeterministicSerializer.ReadByte(buffer, ref offset) != 0;
        public int GetSerializedSize() => 1;
    }

    /// <summary>
    /// LLM settings command. The model name is string-based
    /// so newly added models can be carried without changing this serializer.
    /// </summary>
    public struct SetAgentModelSettingsCommand : IGameCommand
    {
        /// <summary>
        /// These are the known provider codes. Provider stays a raw byte, and neither the
        /// constructor nor Deserialize checks it against these values, so any byte passes through.
        /// </summary>
        public const byte ProviderNone = 0;
        public const byte ProviderOpenAi = 1;

        public SetAgentModelSettingsCommand(byte provider, string model, int minIntervalTicks, int maxCallsPerMinute)
        {
            Provider = provider;
            // A null model becomes empty here, and Deserialize does the same, so Model is non-null
            // on both of those paths.
            Model = model ?? string.Empty;
            MinIntervalTicks = minIntervalTicks;
            MaxCallsPerMinute = maxCallsPerMinute;
        }

        public byte Provider { get; private set; }
        public string Model { get; private set; }
        public int MinIntervalTicks { get; private set; }
        public int MaxCallsPerMinute { get; private set; }

        /// <summary>
        /// The field order is provider, model, min interval, max calls. Deserialize reads
        /// positionally, so reordering one side without the other misreads every later field.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteByte(buffer, ref offset, Provider);
            DeterministicSerializer.WriteString(buffer, ref offset, Model);
            DeterministicSerializer.WriteInt32(buffer, ref offset, MinIntervalTicks);
            DeterministicSerializer.WriteInt32(buffer, ref offset, MaxCallsPerMinute);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            Provider = DeterministicSerializer.ReadByte(buffer, ref offset);
            Model = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
            MinIntervalTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
            MaxCallsPerMinute = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        /// <summary>
        /// One provider byte, the string's encoded size, and two 4-byte ints. It must be computed
        /// from the same Model value that Serialize will write.
        /// </summary>
        public int GetSerializedSize() => 1 + DeterministicSerializer.GetStringSize(Model) + 4 + 4;
    }
}
