/*
 * Shared fixtures for the agent tests. A reversible byte protector and an instant clock replace
 * platform protection and real time, and TempState gives each test its own state folder.
 * AgentHarness.StartAsync must run before Api, Credentials, Queue or Worker is used, because it
 * assigns them after starting the server. SampleRunner returns fixed JSON for three sections.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using IxvaNo.Rmm.Agent;
using IxvaNo.Rmm.Stubs;

namespace IxvaNo.Rmm.Agent.Tests;

// Stands in for DPAPI, which only Windows has: a reversible transform, so state files are not plain JSON.
public sealed class TestProtector : IDataProtector
{
    /// <summary>
    /// XOR with a single fixed byte is its own inverse, so Unprotect repeats the same operation.
    /// </summary>
    public byte[] Protect(byte[] clear) => clear.Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(byte[] encrypted) => Protect(encrypted);
}

// A clock whose DelayAsync moves UtcNow on by the delay and returns at once.
public sealed class TestClock : IAgentClock
{
    /// <summary>
    /// Ticks are read and added through Interlocked, so the harness and a running worker loop on
    /// other threads see one consistent time.
    /// </summary>
    long ticks = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero).UtcTicks;
    public DateTimeOffset UtcNow => new(Interlocked.Read(ref ticks), TimeSpan.Zero);
    public async Task DelayAsync(TimeSpan delay, CancellationToken token)
    {
        Interlocked.Add(ref ticks, delay.Ticks);
        // Yield makes each delay give up the thread, so a worker loop on this clock still lets
        // pollers run. Cancellation is checked after time has moved.
        await Task.Yield();
        token.ThrowIfCancellationRequested();
    }
}

public sealed class TempState : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh GUID-named folder, so tests never share state files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "rmm-agent-" + Guid.NewGuid().ToString("N"));
    public ProtectedState State { get; }
    public TempState() => State = new ProtectedState(Root, new TestProtector(), secure: false);
    /// <summary>
    /// Gives an empty string before any log exists, so callers can use Contains directly.
    /// </summary>
    public string Log => File.Exists(Path.Combine(Root, "agent.jsonl")) ? ReadShared(Path.Combine(Root, "agent.jsonl")) : string.Empty;
    public bool Has(string name) => File.Exists(Path.Combine(Root, name));
    /// <summary>
    /// An IOException during cleanup is ignored, so it does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing let the log be read while the worker holds it open or
        // rotates it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }
}

// The agent as Program.cs joins it, against the stand-in management server on a free loopback port.
public sealed class AgentHarness : IAsyncDisposable
{
    public const string Token = "enrollment-token-0123456789abcdefghij";
    public ManagementServer Server { get; } = new();
    public TempState Temp { get; } = new();
    public TestClock Clock { get; } = new();
    public ApiClient Api { get; private set; } = null!;
    public CredentialStore Credentials { get; private set; } = null!;
    public InventoryQueue Queue { get; private set; } = null!;
    public AgentWorker Worker { get; private set; } = null!;

    public static async Task<AgentHarness> StartAsync(ICollectorRunner? runner = null)
    {
        var harness = new AgentHarness();
        harness.Server.AddToken(Token);
        // The server must be started first, because its BaseAddress becomes the HttpClient's base
        // address.
        await harness.Server.StartAsync();
        var state = harness.Temp.State;
        harness.Api = new ApiClient(new HttpClient { BaseAddress = harness.Server.BaseAddress });
        harness.Credentials = new CredentialStore(state);
        harness.Queue = new InventoryQueue(state);
        // Without a runner, the worker collects through PowerShellCollectorRunner.
        harness.Worker = new AgentWorker(harness.Api, harness.Credentials, state, harness.Queue,
            new InventoryCollector(runner ?? new PowerShellCollectorRunner()), new AgentOptions(), new LocalLog(state), harness.Clock);
        return harness;
    }

    public static Bootstrap NewBootstrap(string token = Token) => new(Guid.NewGuid(), NewCredential(), token);

    /// <summary>
    /// 32 random bytes as unpadded base64url: 44 base64 characters minus one "=" leaves 43, with
    /// "+" and "/" swapped for "-" and "_".
    /// </summary>
    public static string NewCredential() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // An enrolled agent: enrolls through the agent's own ApiClient and saves the identity as the worker does.
    public async Task<AgentIdentity> EnrollAsync()
    {
        var identity = await Api.EnrollAsync(NewBootstrap(), default);
        Credentials.Save(identity);
        return identity;
    }

    public async Task<TimeSpan> CycleAsync(double advanceSeconds = 0)
    {
        // Moves the test clock first and then runs exactly one cycle, returning the delay the
        // worker reports. An argument of 0 cycles at the current time.
        await Clock.DelayAsync(TimeSpan.FromSeconds(advanceSeconds), default);
        return await Worker.RunCycleAsync(default);
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms on real time, not TestClock, and throws TimeoutException after 30
        // seconds.
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); !condition(); await Task.Delay(20))
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("condition not reached");
    }

    public async ValueTask DisposeAsync()
    {
        // The worker stops first, then the server is disposed, and only then is the state folder
        // deleted.
        await Worker.StopAsync(default);
        await Server.DisposeAsync();
        Temp.Dispose();
    }
}

// Collector output for chosen sections; any other section fails as a collector would.
public sealed class SampleRunner : ICollectorRunner
{
    public static readonly Dictionary<string, string> Sections = new()
    {
        ["System"] = """{"partial":false,"data":{"firmware":{"vendor":"Contoso","motherboard":{"manufacturer":"Contoso","product":"B1"}},"os":{"name":"Windows 11 Pro","activation_status":"licensed"}}}""",
        ["Security"] = """{"partial":true,"data":{"security":{"tpm":{"present":true},"bitlocker":[],"defender":{},"firewall":{},"windows_update":{},"antivirus":[{"name":"Defender","product_state":397568}]}}}""",
        ["Software"] = """{"partial":false,"data":{"software":[{"name":"Editor","version":"1","publisher":"X","install_location":"C:\\Users\\ann"}]}}"""
    };

    /// <summary>
    /// Each call parses the JSON afresh, so every caller gets its own JsonObject to change.
    /// </summary>
    public Task<JsonObject> RunAsync(string section, CancellationToken token) =>
        Sections.TryGetValue(section, out var json) ? Task.FromResult(JsonNode.Parse(json)!.AsObject()) : throw new IOException("collector_failed");
}
