/*
 * Drives one enrolled agent through single worker cycles against the management server and checks
 * each path a cycle can take: delivering a staged setup declaration, rotating or recovering a
 * credential, halting on revocation or blocking, and uploading queued inventory. Each test builds
 * its own AgentHarness and enrolls through the agent's ApiClient. It then calls CycleAsync with
 * the seconds the test clock moves before the cycle, so timing rests on that clock and not on real
 * waits. Assertions read the server's recorded requests, heartbeats and devices alongside the
 * files and log in the temporary state folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvaNo.Rmm.Agent;

namespace IxvaNo.Rmm.Agent.Tests;

public sealed class CycleTests
{
    [Fact]
    public async Task HeartbeatDeliversTheSetupDeclarationOnce()
    {
        await using var agent = await AgentHarness.StartAsync();
        await agent.EnrollAsync();
        // The hostname key is not a declaration field; the first heartbeat must carry only the
        // employee entry.
        Declaration.Stage(agent.Temp.State, new() { ["employee"] = "Ann Example", ["hostname"] = "not a declaration field" });

        await agent.CycleAsync();
        // Moving the clock 300 seconds lets this cycle send a second heartbeat, which must carry
        // no declaration.
        await agent.CycleAsync(300);

        Assert.Equal(2, agent.Server.Heartbeats.Count);
        var declaration = agent.Server.Heartbeats[0].Body.GetProperty("setup_declaration");
        Assert.Equal("""{"employee":"Ann Example"}""", declaration.GetRawText());
        Assert.False(agent.Server.Heartbeats[1].Body.TryGetProperty("setup_declaration", out _));
        // Delivery also removes the staged file from the state folder.
        Assert.False(agent.Temp.Has(Declaration.FileName));
        Assert.Contains("DeclarationReported", agent.Temp.Log);
    }

    [Fact]
    public async Task RequestedRotationCommitsANewCredentialThatTheNextHeartbeatUses()
    {
        await using var agent = await AgentHarness.StartAsync();
        var identity = await agent.EnrollAsync();
        // Marks the device so that the coming cycle must rotate its credential.
        agent.Server.RequireRotation(identity.DeviceId);

        await agent.CycleAsync();
        // After one cycle, the stored credential must differ from the enrolled one and match the
        // server's copy, with no pending-rotation file left.
        var rotated = agent.Credentials.Load()!;
        Assert.NotEqual(identity.Credential, rotated.Credential);
        Assert.Equal(agent.Server.Devices[0].Credential, rotated.Credential);
        Assert.False(agent.Temp.Has(CredentialRotationCoordinator.PendingFile));
        Assert.Contains("RotationCompleted", agent.Temp.Log);

        await agent.CycleAsync(300);
        var heartbeat = agent.Server.Requests.Last(r => r.Path.EndsWith("/heartbeat"));
        // The later heartbeat must use the rotated credential and get status 200, and the server's
        // rotation flag must be clear by then.
        Assert.Equal((rotated.Credential, 200), (heartbeat.Bearer, heartbeat.Status));
        Assert.False(agent.Server.Devices[0].RotationRequired);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RotationInterruptedByACrashIsRecovered(bool serverCommittedTheCandidate)
    {
        await using var agent = await AgentHarness.StartAsync();
        var identity = await agent.EnrollAsync();
        var candidate = AgentHarness.NewCredential();
        // Writes the record an interrupted rotation leaves behind: schema version 1, the enrolled
        // device and agent ids, and a fresh candidate.
        agent.Temp.State.Write(CredentialRotationCoordinator.PendingFile,
            new PendingCredentialRotation(1, identity.DeviceId, identity.AgentId, candidate, DateTimeOffset.UtcNow));
        // When true, the server already holds the candidate and the agent does not. When false,
        // the server still holds the enrolled credential.
        if (serverCommittedTheCandidate)
            Assert.Equal(RotationApiStatus.Committed, (await agent.Api.RotateCredentialAsync(identity.DeviceId, identity.Credential, candidate, default)).Status);

        // In both cases, one cycle must end with the candidate stored on both sides and the
        // pending file gone.
        await agent.CycleAsync();

        Assert.Equal(candidate, agent.Credentials.Load()!.Credential);
        Assert.Equal(candidate, agent.Server.Devices[0].Credential);
        Assert.False(agent.Temp.Has(CredentialRotationCoordinator.PendingFile));
        Assert.Equal(WorkerCredentialStatus.Normal, agent.Worker.CredentialStatus);
    }

    [Fact]
    public async Task UnreadableRotationStateDefersTheCycleAndKeepsTheIdentity()
    {
        await using var agent = await AgentHarness.StartAsync();
        var identity = await agent.EnrollAsync();
        // Unlike the record in the crash test, this one has no device id, agent id or timestamp,
        // and RotateAsync must report InvalidState for it.
        agent.Temp.State.Write(CredentialRotationCoordinator.PendingFile, new { schema_version = 1, candidate = identity.Credential });

        Assert.Equal(CredentialRotationResult.InvalidState, await new CredentialRotationCoordinator(agent.Temp.State, agent.Api).RotateAsync(default));
        // The cycle is deferred: status reads ServerUnreachable, RotationPending is logged, and
        // the stored identity stays exactly as enrolled.
        await agent.CycleAsync();

        Assert.Equal(WorkerCredentialStatus.ServerUnreachable, agent.Worker.CredentialStatus);
        Assert.Contains("RotationPending", agent.Temp.Log);
        Assert.Equal(identity, agent.Credentials.Load());
    }

    [Fact]
    public async Task RevokedCredentialStopsRequestsUntilADifferentValidOneIsInstalled()
    {
        await using var agent = await AgentHarness.StartAsync();
        var identity = await agent.EnrollAsync();
        agent.Server.Revoke(identity.DeviceId);

        await agent.CycleAsync();
        // A revoked credential writes an authentication marker. No request follows, so the count
        // stays the same through cycles 60 and 600 seconds later.
        Assert.True(agent.Temp.Has(AgentWorker.AuthenticationMarkerFile));
        Assert.Equal(WorkerCredentialStatus.AuthenticationRequired, agent.Worker.CredentialStatus);
        var requests = agent.Server.Requests.Count;
        await agent.CycleAsync(60);
        await agent.CycleAsync(600);
        Assert.Equal(requests, agent.Server.Requests.Count);
        Assert.Equal(WorkerCredentialStatus.AuthenticationRequired, agent.Worker.CredentialStatus);

        // The replacement goes to both the server and the local store.
        var replacement = AgentHarness.NewCredential();
        agent.Server.SetCredential(identity.DeviceId, replacement);
        agent.Credentials.Save(identity with { Credential = replacement });
        var address = agent.Server.BaseAddress;
        // With the server down, the cycle cannot confirm the replacement, so the status stays
        // AuthenticationRequired.
        await agent.Server.DisposeAsync();
        await agent.CycleAsync(60);
        Assert.Equal(WorkerCredentialStatus.AuthenticationRequired, agent.Worker.CredentialStatus);
        // Restarts on the same authority, so the ApiClient's BaseAddress reaches it again.
        await agent.Server.StartAsync($"http://{address.Authority}");
        await agent.CycleAsync(60);

        Assert.False(agent.Temp.Has(AgentWorker.AuthenticationMarkerFile));
        Assert.Equal(WorkerCredentialStatus.Normal, agent.Worker.CredentialStatus);
        Assert.Equal((replacement, 200), (agent.Server.Requests[^1].Bearer, agent.Server.Requests[^1].Status));
        // The revoked credential appears on exactly one heartbeat: the one that found it revoked.
        Assert.Single(agent.Server.Requests, r => r.Bearer == identity.Credential && r.Path.EndsWith("/heartbeat"));
    }

    [Fact]
    public async Task BlockedDeviceCollectsAndUploadsNothingUntilUnblocked()
    {
        await using var agent = await AgentHarness.StartAsync();
        var identity = await agent.EnrollAsync();
        // While blocked, three cycles 30 seconds apart must not collect, queue or upload any
        // inventory.
        agent.Server.Block(identity.DeviceId);

        await agent.CycleAsync();
        await agent.CycleAsync(30);
        await agent.CycleAsync(30);
        Assert.Empty(agent.Server.Inventories);
        Assert.Empty(agent.Queue.Read());
        Assert.DoesNotContain("Collected", agent.Temp.Log);

        // After unblocking, one cycle 300 seconds later uploads exactly one inventory and leaves
        // the queue empty.
        agent.Server.Block(identity.DeviceId, false);
        await agent.CycleAsync(300);
        Assert.Single(agent.Server.Inventories);
        Assert.Empty(agent.Queue.Read());
    }

    [Fact]
    public async Task QueuedInventoryIsUploadedWholeToSystemV1AndStrippedWithDerivedKeyToLegacy()
    {
        await using var agent = await AgentHarness.StartAsync(new SampleRunner());
        await agent.EnrollAsync();
        var payload = await new InventoryCollector(new SampleRunner()).CollectAsync(default);

        agent.Queue.Enqueue(payload);
        var current = agent.Queue.Read().Single();
        await agent.CycleAsync();
        // On the non-legacy server, the idempotency key is the queue item's id as text, and the
        // body must equal the queued payload.
        var whole = Assert.Single(agent.Server.Inventories, i => i.IdempotencyKey == current.Id.ToString());
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(payload.GetRawText()), JsonNode.Parse(whole.Body.GetRawText())));

        // Legacy mode makes the next upload use the stripped form and a derived key.
        agent.Server.Legacy = true;
        agent.Queue.Enqueue(payload);
        var legacy = agent.Queue.Read().Single();
        await agent.CycleAsync(300);
        // SHA-256 of the item id followed by ":legacy-inventory-v1", with the first 16 bytes taken
        // as a Guid. The same item always maps to the same key.
        var key = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(legacy.Id + ":legacy-inventory-v1")).AsSpan(0, 16)).ToString();
        var stripped = Assert.Single(agent.Server.Inventories, i => i.IdempotencyKey == key).Body;
        // The motherboard, activation_status, antivirus and collector error_code fields must be
        // gone, while os.name survives.
        Assert.False(stripped.GetProperty("firmware").TryGetProperty("motherboard", out _));
        Assert.False(stripped.GetProperty("os").TryGetProperty("activation_status", out _));
        Assert.False(stripped.GetProperty("security").TryGetProperty("antivirus", out _));
        Assert.False(stripped.GetProperty("agent").GetProperty("collectors")[0].TryGetProperty("error_code", out _));
        Assert.Equal("Windows 11 Pro", stripped.GetProperty("os").GetProperty("name").GetString());
        Assert.Empty(agent.Queue.Read());
    }
}
