/*
 * Serverless unit checks for ProtectedState file handling, LocalLog rotation, OperatorMetadata
 * validation, RetryPolicy delays and EnrollmentHandoff matching. The state and log tests run in a
 * TempState folder, whose protector makes the stored bytes differ from plain JSON.
 */
using System.Text.Json;
using IxvaNo.Rmm.Agent;

namespace IxvaNo.Rmm.Agent.Tests;

public sealed class StateAndPolicyTests
{
    [Fact]
    public void ProtectedStateRefusesFolderNamesAndFailedChecksAndRestoresOnFailedReplace()
    {
        using var temp = new TempState();
        var state = temp.State;
        // A name that climbs out of the state folder is refused with invalid_state_name.
        Assert.Equal("invalid_state_name", Assert.Throws<InvalidDataException>(() => state.PathFor("../identity.bin")).Message);

        state.Write("value.bin", new Dictionary<string, string> { ["a"] = "old" });
        // The file on disk is not the plain JSON, because Write passes the bytes through the
        // protector.
        Assert.NotEqual("{\"a\":\"old\"}", File.ReadAllText(state.PathFor("value.bin")));
        // A validator that returns false makes Read throw state_invalid instead of returning the
        // value.
        Assert.Equal("state_invalid", Assert.Throws<InvalidDataException>(() => state.Read<Dictionary<string, string>>("value.bin", _ => false)).Message);

        var checks = 0;
        // The validator passes its first call and fails its second. Exactly two calls are
        // expected, and afterwards the old value must remain and the folder must hold a single
        // file.
        Assert.Throws<InvalidDataException>(() => state.ReplaceVerified("value.bin", new Dictionary<string, string> { ["a"] = "new" }, _ => ++checks == 1));
        Assert.Equal(2, checks);
        Assert.Equal("old", state.Read<Dictionary<string, string>>("value.bin")!["a"]);
        Assert.Single(Directory.GetFiles(temp.Root));
    }

    [Fact]
    public void LocalLogRotatesAtOneMebibyteAndKeepsThreeOldFiles()
    {
        using var temp = new TempState();
        // Sets up three old files and a current log of exactly 1048576 bytes, so the next write
        // rotates.
        for (var index = 1; index <= 3; index++) File.WriteAllText(Path.Combine(temp.Root, $"agent.{index}.jsonl"), $"old{index}");
        File.WriteAllText(Path.Combine(temp.Root, "agent.jsonl"), new string('x', 1024 * 1024));

        new LocalLog(temp.State).Write(AgentEvent.Heartbeat);

        Assert.Contains("\"e\":\"Heartbeat\"", temp.Log);
        Assert.True(temp.Log.Length < 200);
        // The full file moves to agent.1, old1 to agent.2 and old2 to agent.3. old3 is dropped,
        // and agent.jsonl holds only the new event.
        Assert.Equal(1024 * 1024, new FileInfo(Path.Combine(temp.Root, "agent.1.jsonl")).Length);
        Assert.Equal("old1", File.ReadAllText(Path.Combine(temp.Root, "agent.2.jsonl")));
        Assert.Equal("old2", File.ReadAllText(Path.Combine(temp.Root, "agent.3.jsonl")));
        Assert.False(temp.Has("agent.4.jsonl"));
    }

    [Fact]
    public void OperatorMetadataRefusesUnknownKeysLongValuesAndControlCharacters()
    {
        // Three refusals: an unknown key, a 61-character phone and a newline in a value. A
        // 60-character phone passes.
        foreach (var json in new[] { "{\"shoe_size\":\"44\"}", "{\"phone\":\"" + new string('1', 61) + "\"}", "{\"employee\":\"Ann\\nBob\"}" })
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
            Assert.Equal("metadata_invalid", Assert.Throws<InvalidDataException>(() => OperatorMetadata.Validate(fields)).Message);
        }
        Assert.Equal(2, OperatorMetadata.Validate(new() { ["employee"] = "Ann", ["phone"] = new string('1', 60) }).Count);
    }

    [Fact]
    public void RetryPolicyGrowsCapsAtAnHourAndHonoursALongerRetryAfter()
    {
        // Attempt 1 gives 5 s, and each later attempt doubles it (2 gives 10 s, 4 gives 40 s)
        // until the one-hour cap, which attempt 30 reaches. With second argument 0, the result is
        // 2.5 s, and a Retry-After counts only when it is longer than the computed delay.
        Assert.Equal(TimeSpan.FromSeconds(5), RetryPolicy.Delay(1, 1));
        Assert.Equal(TimeSpan.FromSeconds(10), RetryPolicy.Delay(2, 1));
        Assert.Equal(TimeSpan.FromSeconds(40), RetryPolicy.Delay(4, 1));
        Assert.Equal(TimeSpan.FromHours(1), RetryPolicy.Delay(30, 1));
        Assert.Equal(TimeSpan.FromSeconds(2.5), RetryPolicy.Delay(1, 0));
        Assert.Equal(TimeSpan.FromMinutes(10), RetryPolicy.Delay(1, 1, TimeSpan.FromMinutes(10)));
        Assert.Equal(TimeSpan.FromSeconds(40), RetryPolicy.Delay(4, 1, TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void StartupHandoffMatchesOnlyASuccessfulResultForTheRequestAndItsExpectedAgent()
    {
        var agentId = Guid.NewGuid();
        var request = new StartupRequest(Guid.NewGuid(), agentId);
        // Matching needs the same nonce, a successful result and the expected agent id. A null
        // ExpectedAgentId accepts any agent id.
        Assert.True(EnrollmentHandoff.Matches(request, new StartupResult(request.Nonce, agentId, true, AgentEvent.HandoffCompleted)));
        Assert.False(EnrollmentHandoff.Matches(request, new StartupResult(Guid.NewGuid(), agentId, true, AgentEvent.HandoffCompleted)));
        Assert.False(EnrollmentHandoff.Matches(request, new StartupResult(request.Nonce, agentId, false, AgentEvent.EnrollmentTokenRejected)));
        Assert.False(EnrollmentHandoff.Matches(request, new StartupResult(request.Nonce, Guid.NewGuid(), true, AgentEvent.IdentityPreserved)));
        Assert.True(EnrollmentHandoff.Matches(request with { ExpectedAgentId = null }, new StartupResult(request.Nonce, Guid.NewGuid(), true, AgentEvent.WaitingForEnrollment)));
    }
}
