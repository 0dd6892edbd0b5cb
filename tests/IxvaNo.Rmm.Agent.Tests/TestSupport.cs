using IxvaNo.Rmm.Agent;

namespace IxvaNo.Rmm.Agent.Tests;

// Stands in for DPAPI, which only Windows has: a reversible transform, so state files are not plain JSON.
public sealed class TestProtector : IDataProtector
{
    public byte[] Protect(byte[] clear) => clear.Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(byte[] encrypted) => Protect(encrypted);
}

// A clock whose DelayAsync moves UtcNow on by the delay and returns at once.
public sealed class TestClock : IAgentClock
{
    long ticks = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero).UtcTicks;
    public DateTimeOffset UtcNow => new(Interlocked.Read(ref ticks), TimeSpan.Zero);
    public async Task DelayAsync(TimeSpan delay, CancellationToken token)
    {
        Interlocked.Add(ref ticks, delay.Ticks);
        await Task.Yield();
        token.ThrowIfCancellationRequested();
    }
}

public sealed class TempState : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "rmm-agent-" + Guid.NewGuid().ToString("N"));
    public ProtectedState State { get; }
    public TempState() => State = new ProtectedState(Root, new TestProtector(), secure: false);
    public string Log => File.Exists(Path.Combine(Root, "agent.jsonl")) ? ReadShared(Path.Combine(Root, "agent.jsonl")) : string.Empty;
    public bool Has(string name) => File.Exists(Path.Combine(Root, name));
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

    static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }
}
