/*
 * Immutable description of where a client should connect: region and shard ids, host, port and an
 * optional region name, with null strings stored as empty.
 */
namespace BrileTec.Shared.Networking;

public readonly struct RegionEndpoint
{
    public RegionEndpoint(int regionId, int shardId, string host, int port, string regionName = "")
    {
        RegionId = regionId;
        ShardId = shardId;
        Host = host ?? string.Empty;
        Port = port;
        RegionName = regionName ?? string.Empty;
    }

    public int RegionId { get; }
    public int ShardId { get; }
    public string Host { get; }
    public int Port { get; }
    public string RegionName { get; }
}
