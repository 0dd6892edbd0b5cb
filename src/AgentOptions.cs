/*
 * Holds agent timing settings. Validate rejects a server URL differing from the constant,
 * heartbeats outside 30–3600 seconds, and inventory intervals below the heartbeat or above 604800.
 */
namespace IxvaNo.Rmm.Agent;

public sealed class AgentOptions {
    public const string Endpoint = "https://mgmt.example:18443/api/v1/";
    public string ServerUrl { get; init; } = Endpoint;
    public int HeartbeatSeconds { get; init; } = 300;
    public int InventorySeconds { get; init; } = 21600;
    public void Validate() {
        if (ServerUrl != Endpoint || HeartbeatSeconds is < 30 or > 3600 || InventorySeconds < HeartbeatSeconds || InventorySeconds > 604800)
            throw new InvalidDataException("invalid_configuration");
    }
}
