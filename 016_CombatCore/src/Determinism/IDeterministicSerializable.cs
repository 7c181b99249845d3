using System;

namespace CombatCore.Determinism;

/// <summary>
/// 解定論世界状態與緩衝區之間的確定性二進位序列化契約。
/// 讓伺服器與用戶端可跨越 UDP 重建確切的世界狀態。
/// </summary>
public interface IDeterministicSerializable
{
    /// <param name="buffer">目標緩衝區。</param>
    /// <param name="offset">寫入緩衝區的目前位置（前進）。</param>
    void Serialize(Span<byte> buffer, ref int offset);

    /// <param name="buffer">來源緩衝區。</param>
    /// <param name="offset">從緩衝區讀取的目前位置（前進）。</param>
    void Deserialize(ReadOnlySpan<byte> buffer, ref int offset);

    /// <summary>
    /// Must match exactly the byte count that Serialize writes, so callers can size buffers in
    /// advance.
    /// </summary>
    int GetSerializedSize();
}
