/*
 * Starts the worker's background loop against the management server and waits on its log and state
 * files. It checks the two ways an agent gains an identity: a bootstrap file holding an enrollment
 * token, and a self-registration request that an operator approves. AgentHarness.Until polls each
 * condition with real delays for up to 30 seconds.
 */
using IxvaNo.Rmm.Agent;

namespace IxvaNo.Rmm.Agent.Tests;

public sealed class EnrollmentTests
{
    [Fact]
    public async Task TokenEnrollmentSavesTheServersIdentityCleansTheBootstrapAndHeartbeats()
    {
        await using var agent = await AgentHarness.StartAsync();
        var bootstrap = AgentHarness.NewBootstrap();
        // bootstrap.bin is the token path's input, and success must remove it.
        agent.Temp.State.Write("bootstrap.bin", bootstrap);

        await agent.Worker.StartAsync(default);
        await AgentHarness.Until(() => agent.Temp.Log.Contains("\"e\":\"Heartbeat\""));

        var device = Assert.Single(agent.Server.Devices);
        // The device id comes from the server, while the agent id and credential come from the
        // bootstrap.
        Assert.Equal(new AgentIdentity(device.DeviceId, bootstrap.AgentId, bootstrap.Credential), agent.Credentials.Load());
        Assert.False(agent.Temp.Has("bootstrap.bin"));
        Assert.Equal(device.DeviceId, agent.Server.Heartbeats[0].DeviceId);
    }

    [Fact]
    public async Task SelfRegistrationWaitsForTheOperatorThenSavesTheApprovedIdentity()
    {
        await using var agent = await AgentHarness.StartAsync();
        // Staged pending enrollment selects self-registration. The request must carry the employee
        // field plus a privacy_notice entry.
        PendingEnrollment.Stage(agent.Temp.State, new() { ["employee"] = "Ann Example" });

        await agent.Worker.StartAsync(default);
        await AgentHarness.Until(() => agent.Temp.Log.Contains("WaitingForEnrollment"));
        Assert.Null(agent.Credentials.Load());

        var request = Assert.Single(agent.Server.PendingRequests);
        agent.Server.Approve(request.AgentId);
        await AgentHarness.Until(() => agent.Temp.Has("identity.bin") && !agent.Temp.Has(PendingEnrollment.FileName));

        var identity = agent.Credentials.Load()!;
        Assert.Equal(request.AgentId, identity.AgentId);
        Assert.Equal(request.Device!.DeviceId, identity.DeviceId);
        Assert.Equal(request.Device.Credential, identity.Credential);
        Assert.Equal("Ann Example", request.Metadata["employee"]);
        Assert.Equal("technical-inventory-v1", request.Metadata["privacy_notice"]);
    }

    [Fact]
    public async Task RejectedTokenIsLoggedAndRetriedWithoutAnIdentity()
    {
        await using var agent = await AgentHarness.StartAsync();
        // This token was never given to the server through AddToken, so enrollment must be
        // refused.
        agent.Temp.State.Write("bootstrap.bin", AgentHarness.NewBootstrap("unknown-token-0123456789abcdefghijklmn"));

        await agent.Worker.StartAsync(default);
        // Split gives more than three parts once the event has been logged at least three times,
        // which shows the worker keeps retrying.
        await AgentHarness.Until(() => agent.Temp.Log.Split("EnrollmentTokenRejected").Length > 3);
        await agent.Worker.StopAsync(default);

        Assert.Null(agent.Credentials.Load());
        Assert.True(agent.Temp.Has("bootstrap.bin"));
        Assert.DoesNotContain("Fatal", agent.Temp.Log);
        Assert.Contains("Stopped", agent.Temp.Log);
        Assert.Empty(agent.Server.Devices);
    }
}
