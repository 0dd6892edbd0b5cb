/*
 * Records each agent event in two places: SafeEventLog adds a JSON entry to the Windows
 * Application event log, then LocalLog appends a JSON line to agent.jsonl. Writes are serialized
 * by an in-process lock and a cross-process lock file. When the file reaches 1 MiB, it is rotated
 * before appending.
 */
using System.Diagnostics;
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public sealed class LocalLog(ProtectedState state)
{
    private ProtectedState _state = state;
    private readonly object _gate = new();
    public void Write(AgentEvent code, int status = 0)
    {
        SafeEventLog.Write(code, status);
        lock (_gate)
        {
            // The exclusive handle on agent-log.lock keeps other processes out, since _gate only
            // covers threads in this instance.
            using var _ = AcquireWriter();
            var current = _state.PathFor("agent.jsonl");
            if (File.Exists(current) && new FileInfo(current).Length >= 1024 * 1024)
            {
                // Shifts the oldest file first: agent.2 to agent.3, agent.1 to agent.2, then
                // agent.jsonl to agent.1. This keeps at most three backups, and the append below
                // recreates agent.jsonl.
                for (var index = 3; index >= 1; index--)
                {
                    var source = _state.PathFor(index == 1 ? "agent.jsonl" : $"agent.{index - 1}.jsonl");
                    if (File.Exists(source)) File.Move(source, _state.PathFor($"agent.{index}.jsonl"), true);
                }
            }
            File.AppendAllText(current, $"{JsonSerializer.Serialize(new { t = DateTimeOffset.UtcNow, e = code.ToString(), s = status })}\n");
        }
    }
    private FileStream AcquireWriter()
    {
        var timeout = Stopwatch.StartNew();
        // Retries every 10 ms on sharing or lock errors (codes 32 and 33, or 11 off Windows) for
        // up to 5 seconds. After that, or on any other error, the exception escapes Write.
        while (true) try
        {
            return new(_state.PathFor("agent-log.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when (((ex.HResult & 0xffff) is 32 or 33 || (!OperatingSystem.IsWindows() && (ex.HResult & 0xffff) == 11)) && timeout.Elapsed < TimeSpan.FromSeconds(5)) { Thread.Sleep(10); }
    }
}

public static class SafeEventLog
{
    public const string Source = "IxvaNoRmmAgent";
    public static void EnsureSource() { if (!EventLog.SourceExists(Source)) EventLog.CreateEventSource(Source, "Application"); }
    /// <summary>
    /// The event ID is 1000 plus the enum value. The catch swallows every exception, so the local
    /// file write still runs.
    /// </summary>
    public static void Write(AgentEvent code, int status = 0) { if (!OperatingSystem.IsWindows() || code is AgentEvent.WaitingForEnrollment or AgentEvent.PendingApproved or AgentEvent.PendingRejected) return; try { var severity = code is AgentEvent.AuthenticationRequired or AgentEvent.Fatal or AgentEvent.BootstrapUnreadable or AgentEvent.IdentityUnreadable or AgentEvent.EnrollmentTransportFailed or AgentEvent.EnrollmentResponseInvalid or AgentEvent.CredentialSaveFailed or AgentEvent.StartupOrHandoffFailed or AgentEvent.EnrollmentRejected or AgentEvent.EnrollmentBodyMissing or AgentEvent.EnrollmentFieldsInvalid or AgentEvent.EnrollmentJsonInvalid or AgentEvent.EnrollmentTokenRejected or AgentEvent.EnrollmentIdentityConflict or AgentEvent.EnrollmentCleanupDeferred ? EventLogEntryType.Error : EventLogEntryType.Information; EventLog.WriteEntry(Source, JsonSerializer.Serialize(new { code = code.ToString(), status }), severity, 1000 + (int)code); } catch { } }
}
