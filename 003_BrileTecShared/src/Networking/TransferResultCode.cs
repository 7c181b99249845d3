/*
 * Byte-sized transfer outcome codes; None is zero, the default value.
 */
namespace BrileTec.Shared.Networking;

public enum TransferResultCode : byte
{
    None = 0,
    Accepted = 1,
    Rejected = 2,
    RolledBack = 3,
    Timeout = 4
}
