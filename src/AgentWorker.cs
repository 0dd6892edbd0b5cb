/*
 * Runs the agent's repeating work cycle. Each cycle checks authentication and credential state,
 * sends heartbeats, applies block orders, keeps RustDesk remote access installed and configured,
 * and collects and uploads inventory. RunCycleAsync returns the wait until the next cycle and also
 * stores the due time in nextCycle, so an early call does no work. Failures raise
 * lifecycleFailures, which feeds RetryPolicy's backoff, and a full successful cycle resets it. A
 * protected marker file holds the hash of a rejected credential, so authentication polling waits
 * until the credential store holds a different one.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public sealed partial class AgentWorker(
    ApiClient api,
    CredentialStore credentials,
    ProtectedState state,
    InventoryQueue queue,
    InventoryCollector collector,
    AgentOptions options,
    LocalLog log,
    IAgentClock? clock = null) : BackgroundService
{
    private ApiClient api = api;
    private CredentialStore credentials = credentials;
    private ProtectedState state = state;
    private InventoryQueue queue = queue;
    private InventoryCollector collector = collector;
    private AgentOptions options = options;
    private LocalLog log = log;
    /// <summary>
    /// Set by each heartbeat. While true, cycles skip RustDesk upkeep and inventory and repeat
    /// every 30 seconds until a later heartbeat clears it.
    /// </summary>
    private bool blocked;
    /// <summary>
    /// Both RustDesk timestamps hold work back to once per 30 minutes. Each is moved forward before
    /// the attempt, so a failed attempt also waits the full interval.
    /// </summary>
    private DateTimeOffset nextRustDeskAttempt;
    private DateTimeOffset nextRustDeskConfigCheck;
    /// <summary>
    /// uint.MaxValue means no console session has been seen yet, so the first session found is
    /// recorded without rebinding.
    /// </summary>
    private uint consoleSession = uint.MaxValue;
    private readonly IAgentClock lifecycleClock = clock ?? new SystemAgentClock();
    /// <summary>
    /// Allows one cycle at a time, so the schedule fields and cached identity are never changed by
    /// two callers at once.
    /// </summary>
    private readonly SemaphoreSlim cycleGate = new(1, 1);
    private AgentIdentity? currentIdentity;
    private DateTimeOffset nextHeartbeat;
    private DateTimeOffset nextInventory;
    private DateTimeOffset nextCycle;
    /// <summary>
    /// Count of consecutive failures for backoff. Only a full successful cycle or a successful
    /// authentication poll resets it.
    /// </summary>
    private int lifecycleFailures;

    public WorkerCredentialStatus CredentialStatus { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try
        {
            await Run(stop);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // A stop request ends quietly. Any other exception is logged as Fatal, with logging
            // errors ignored, and the process exits with code 1.
            log.Write(AgentEvent.Stopped, 0);
        }
        catch
        {
            try { log.Write(AgentEvent.Fatal, 0); } catch { }
            Environment.Exit(1);
        }
    }

    public async Task RunManagedAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var delay = await RunCycleAsync(token);
            await lifecycleClock.DelayAsync(delay, token);
        }
        // If the loop ends because of cancellation, throwing lets the caller see a cancellation
        // rather than normal completion.
        token.ThrowIfCancellationRequested();
    }

    public async Task<TimeSpan> RunCycleAsync(CancellationToken token)
    {
        await cycleGate.WaitAsync(token);
        try
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var now = lifecycleClock.UtcNow;
                // An early call returns only the remaining wait. For example, if nextCycle is 5
                // seconds away and the call comes 2 seconds later, it returns 3 seconds.
                if (now < nextCycle) return nextCycle - now;
                // Runs before the authentication checks, so session rebinding and configuration
                // repair continue even while authentication is blocked.
                EnsureRustDeskServerConfiguration(token);
                // While the marker exists, the cycle does nothing but poll for a replacement
                // credential.
                if (File.Exists(state.PathFor(AuthenticationMarkerFile)))
                {
                    return await PollAuthentication(token);
                }
                if (CredentialStatus == WorkerCredentialStatus.AuthenticationRequired)
                {
                    return BlockAuthentication();
                }
                // Loaded once and cached. Only rotation recovery or a successful authentication
                // poll replaces it.
                currentIdentity ??= credentials.Load();
                if (currentIdentity is null || currentIdentity.DeviceId == Guid.Empty || currentIdentity.AgentId == Guid.Empty ||
                    !RotationCredentialFormat.Valid(currentIdentity.Credential))
                {
                    CredentialStatus = WorkerCredentialStatus.LocalStateBlocked;
                    return Defer(AgentEvent.LocalStateBlocked);
                }
                // A leftover rotation file means an unfinished rotation that must finish before
                // any other traffic. Success sets nextHeartbeat to MinValue to force a heartbeat
                // in this cycle.
                if (File.Exists(state.PathFor("credential-rotation.bin")))
                {
                    var recovery = await RecoverRotation(token);
                    if (!recovery)
                    {
                        return CredentialStatus == WorkerCredentialStatus.AuthenticationRequired ? BlockAuthentication() : Defer(AgentEvent.RotationPending);
                    }
                    nextHeartbeat = DateTimeOffset.MinValue;
                }
                if (now >= nextHeartbeat)
                {
                    // The pending declaration is marked delivered only after the heartbeat returns
                    // without throwing, so a failed send keeps it for the next heartbeat.
                    var declaration = Declaration.Pending(state);
                    var heartbeat = await api.HeartbeatAsync(currentIdentity, collector.LastRustDesk, token, declaration);
                    if (declaration is not null) { Declaration.Delivered(state); log.Write(AgentEvent.DeclarationReported, 0); }
                    log.Write(AgentEvent.Heartbeat, 0);
                    // Rotation runs only when the server asks for it, and a failed rotation stops
                    // the cycle before the schedule moves forward.
                    if (heartbeat.RotationRequired && !await RecoverRotation(token))
                    {
                        return CredentialStatus == WorkerCredentialStatus.AuthenticationRequired ? BlockAuthentication() : Defer(AgentEvent.RotationPending);
                    }
                    // Scheduled from the cycle's start time, not from when the heartbeat finished.
                    nextHeartbeat = now.AddSeconds(options.HeartbeatSeconds);
                    blocked = heartbeat.Blocked;
                    if (blocked)
                    {
                        await ApplyBlockAsync(token);
                        nextCycle = now.AddSeconds(30);
                        CredentialStatus = WorkerCredentialStatus.Normal;
                        return TimeSpan.FromSeconds(30);
                    }
                    await EnsureRustDeskAsync(token);
                }
                if (blocked)
                {
                    nextCycle = now.AddSeconds(30);
                    return TimeSpan.FromSeconds(30);
                }
                if (now >= nextInventory)
                {
                    queue.Enqueue(await collector.CollectAsync(token));
                    log.Write(AgentEvent.Collected, 0);
                    nextInventory = now.AddSeconds(options.InventorySeconds);
                }
                // Uploads at most three queued items per cycle. Each is removed only after its
                // upload succeeds, so a failure leaves it and the rest queued for a later cycle.
                foreach (var item in queue.Read().Take(3))
                {
                    await api.UploadInventoryAsync(currentIdentity, item, token);
                    queue.Remove(item);
                    log.Write(AgentEvent.Uploaded, 0);
                }
                lifecycleFailures = 0;
                nextCycle = now.AddSeconds(5);
                CredentialStatus = WorkerCredentialStatus.Normal;
                return TimeSpan.FromSeconds(5);
            }
            catch (ApiFailure failure) when (failure.Status is 401 or 403)
            {
                return BlockAuthentication();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw new OperationCanceledException("agent_operation_cancelled", token); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException or FormatException or HttpRequestException or ApiFailure or OperationCanceledException)
            {
                // InvalidDataException from RecoverRotation is an IOException, so a missing
                // identity after rotation also lands here.
                CredentialStatus = File.Exists(state.PathFor(AuthenticationMarkerFile)) ? WorkerCredentialStatus.AuthenticationRequired : WorkerCredentialStatus.ServerUnreachable;
                return Defer(AgentEvent.LocalStateBlocked);
            }
        }
        finally
        {
            cycleGate.Release();
        }
    }

    /// <summary>
    /// Backoff uses a fixed jitter of 0.5. For example, on the third failure: 5 × 2² = 20 seconds,
    /// × 0.75 = 15 seconds.
    /// </summary>
    TimeSpan Defer(AgentEvent code)
    {
        log.Write(code, 0);
        var delay = RetryPolicy.Delay(++lifecycleFailures, 0.5);
        nextCycle = lifecycleClock.UtcNow + delay;
        return delay;
    }

    void Record(AgentEvent code)
    {
        log.Write(code, 0);
    }

    async Task<bool> RecoverRotation(CancellationToken token)
    {
        // Uses a new coordinator for each attempt. Results other than Rotated,
        // AuthenticationRequired and Pending count as ServerUnreachable.
        var result = await new CredentialRotationCoordinator(state, api).RotateAsync(token);
        if (result == CredentialRotationResult.Rotated)
        {
            currentIdentity = credentials.Load() ?? throw new InvalidDataException("identity_missing");
            CredentialStatus = WorkerCredentialStatus.Normal;
            log.Write(AgentEvent.RotationCompleted, 0);
            return true;
        }
        CredentialStatus = result == CredentialRotationResult.AuthenticationRequired ? WorkerCredentialStatus.AuthenticationRequired
            : result == CredentialRotationResult.Pending ? WorkerCredentialStatus.RotationPending
            : WorkerCredentialStatus.ServerUnreachable;
        return false;
    }

    public const string AuthenticationMarkerFile = "worker-authentication.bin";

    /// <summary>
    /// Stores only a schema version and the SHA-256 hex of the rejected credential. ToString keeps
    /// the hash out of any string form of the record.
    /// </summary>
    sealed record AuthenticationMarker(int SchemaVersion, string RejectedCredentialHash)
    {
        public override string ToString() => "AuthenticationMarker { protected }";
    }

    void SaveAuthenticationMarker(AgentIdentity identity)
    {
        var marker = new AuthenticationMarker(1, CredentialHash(identity));
        // The write counts only if the value read back equals the marker, compared by record value
        // equality.
        state.ReplaceVerified(AuthenticationMarkerFile, marker, read => read == marker);
    }

    /// <summary>
    /// Hashes the credential's UTF-8 bytes into 64 hex characters, then zeroes the temporary byte
    /// copy.
    /// </summary>
    static string CredentialHash(AgentIdentity identity)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(identity.Credential);
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Records the current credential as rejected so polling waits for a different one. If the
    /// marker can't be written, the block still applies and the event is logged.
    /// </summary>
    TimeSpan BlockAuthentication()
    {
        CredentialStatus = WorkerCredentialStatus.AuthenticationRequired;
        try { if (currentIdentity is not null) SaveAuthenticationMarker(currentIdentity); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            log.Write(AgentEvent.LocalStateBlocked, 0);
        }
        log.Write(AgentEvent.AuthenticationRequired, 0);
        nextCycle = lifecycleClock.UtcNow.AddSeconds(60);
        return TimeSpan.FromSeconds(60);
    }

    async Task<TimeSpan> PollAuthentication(CancellationToken token)
    {
        CredentialStatus = WorkerCredentialStatus.AuthenticationRequired;
        nextCycle = lifecycleClock.UtcNow.AddSeconds(60);
        // Accepts only a JSON object whose properties are exactly RejectedCredentialHash and
        // SchemaVersion. Any other shape, or a wrong version or hash length, keeps the worker
        // waiting.
        var marker = state.Read<AuthenticationMarker>(AuthenticationMarkerFile, json =>
            json.ValueKind == JsonValueKind.Object && json.EnumerateObject().Select(p => p.Name).OrderBy(p => p).SequenceEqual(new[] { "RejectedCredentialHash", "SchemaVersion" }));
        if (marker is not { SchemaVersion: 1, RejectedCredentialHash.Length: 64 })
        {
            return TimeSpan.FromSeconds(60);
        }
        AgentIdentity? replacement;
        try { replacement = credentials.Load(); }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            return TimeSpan.FromSeconds(60);
        }
        // A replacement must be well formed and hash differently from the rejected credential.
        if (replacement is null || replacement.DeviceId == Guid.Empty || replacement.AgentId == Guid.Empty ||
            !RotationCredentialFormat.Valid(replacement.Credential) || CredentialHash(replacement) == marker.RejectedCredentialHash)
        {
            return TimeSpan.FromSeconds(60);
        }
        // The marker names the replacement before the heartbeat. A 401 or 403 then leaves it
        // rejected, so the next poll waits for yet another credential. Any other failure restores
        // the old marker and rethrows, and the cycle's catch keeps AuthenticationRequired because
        // the marker still exists.
        SaveAuthenticationMarker(replacement);
        currentIdentity = replacement;
        try { await api.HeartbeatAsync(replacement, collector.LastRustDesk, token, null); }
        catch (Exception exception) when (exception is not ApiFailure { Status: 401 or 403 })
        {
            state.ReplaceVerified(AuthenticationMarkerFile, marker, read => read == marker);
            throw;
        }
        // If the store no longer returns the same identity, the marker stays and polling goes on.
        if (credentials.Load() != replacement) return TimeSpan.FromSeconds(60);
        var rotationPath = state.PathFor("credential-rotation.bin");
        // A leftover rotation file is moved aside under a unique name, so later cycles don't
        // resume an old rotation.
        if (File.Exists(rotationPath)) File.Move(rotationPath, state.PathFor("credential-rotation-forensic-" + Guid.NewGuid().ToString("N") + ".bin"));
        state.Delete(AuthenticationMarkerFile);
        CredentialStatus = WorkerCredentialStatus.Normal;
        lifecycleFailures = 0;
        // The heartbeat just sent counts, so the next one is due a full interval later.
        nextHeartbeat = lifecycleClock.UtcNow.AddSeconds(options.HeartbeatSeconds);
        nextCycle = lifecycleClock.UtcNow.AddSeconds(5);
        log.Write(AgentEvent.Heartbeat, 0);
        return TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Rebinds only when the console session changes from one already seen, logging stage 8 when
    /// the bind succeeds. Service configuration repair runs at most every 30 minutes and logs stage
    /// 7. Errors are logged unless cancellation was requested.
    /// </summary>
    void EnsureRustDeskServerConfiguration(CancellationToken token)
    {
        try
        {
            var current = RustDeskAccess.ConsoleSession();
            if (current != uint.MaxValue && current != consoleSession)
            {
                if (consoleSession != uint.MaxValue && RustDeskAccess.BindToConsoleSession(token)) log.Write(AgentEvent.RustDeskStage, 8);
                consoleSession = current;
            }
            if (lifecycleClock.UtcNow < nextRustDeskConfigCheck) return;
            nextRustDeskConfigCheck = lifecycleClock.UtcNow.AddMinutes(30);
            if (RustDeskAccess.RepairServiceConfiguration(token)) log.Write(AgentEvent.RustDeskStage, 7);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or TimeoutException or OperationCanceledException)
        {
            if (token.IsCancellationRequested) throw;
            log.Write(AgentEvent.RemoteAccessUnavailable, 0);
        }
    }

    async Task ApplyBlockAsync(CancellationToken token)
    {
        // Removes remote access only if the managed marker file sits beside the executable.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "rustdesk-managed.marker"))) return;
        try { await RustDeskAccess.Remove(state); log.Write(AgentEvent.RustDeskStage, 13); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.ServiceProcess.TimeoutException or TimeoutException or OperationCanceledException)
        {
            if (token.IsCancellationRequested) throw;
            log.Write(AgentEvent.RemoteAccessUnavailable, 0);
        }
    }

    async Task EnsureRustDeskAsync(CancellationToken token)
    {
        var managed = Path.Combine(AppContext.BaseDirectory, "rustdesk-managed.marker");
        // Installs when the marker, the executable or the service is missing, using the payload
        // that matches the OS bitness. The 30-minute throttle is set before the payload check, so
        // a missing payload also waits.
        if (!File.Exists(managed) || RustDeskAccess.InstalledExecutable() is null || !RustDeskAccess.ServiceExists())
        {
            if (lifecycleClock.UtcNow < nextRustDeskAttempt) return;
            nextRustDeskAttempt = lifecycleClock.UtcNow.AddMinutes(30);
            var payload = Path.Combine(AppContext.BaseDirectory, "RustDeskPayload", Environment.Is64BitOperatingSystem ? "rustdesk-x64.exe" : "rustdesk-x86.exe");
            if (!File.Exists(payload)) return;
            try { await RustDeskAccess.Install(payload, state); log.Write(AgentEvent.RustDeskStage, 6); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException or OperationCanceledException or System.ComponentModel.Win32Exception or TimeoutException)
            { if (token.IsCancellationRequested) throw; log.Write(AgentEvent.RemoteAccessUnavailable, 0); return; }
        }
        try
        {
            // Runs only after the identity check in RunCycleAsync, so currentIdentity is set. A
            // 401 or 403 isn't caught here and reaches the cycle's authentication handling.
            await api.SyncRemoteAsync(currentIdentity!, state, token);
        }
        catch (ApiFailure remoteFailure) when (remoteFailure.Status is not 401 and not 403) { log.Write(AgentEvent.RemoteAccessUnavailable, 0); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or HttpRequestException or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { log.Write(AgentEvent.RemoteAccessUnavailable, 0); }
    }
}

public sealed class SystemAgentClock : IAgentClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public Task DelayAsync(TimeSpan delay, CancellationToken token) => Task.Delay(delay, token);
}

public sealed class ApiFailure(int status, TimeSpan? retryAfter = null, AgentEvent code = AgentEvent.EnrollmentRejected) : Exception("api_request_rejected")
{
    public AgentEvent Code { get; } = code;
    public int Status { get; } = status;
    public TimeSpan? RetryAfter { get; } = retryAfter;
    /// <summary>
    /// 408, 429 or any status of 500 and above counts as transient.
    /// </summary>
    public bool Transient => Status is 408 or 429 || Status >= 500;
}

public static class RetryPolicy
{
    public static TimeSpan Delay(int failures, double jitter, TimeSpan? retryAfter = null)
    {
        // The exponent is clamped to 0–10. Twelve failures give 5 × 2¹⁰ = 5120 seconds, capped at
        // 3600.
        var seconds = Math.Min(3600, 5 * Math.Pow(2, Math.Clamp(failures - 1, 0, 10)));
        // Jitter scales the result to between 50% and 100%. With a jitter of 0, 3600 seconds
        // becomes 1800.
        seconds *= 0.5 + Math.Clamp(jitter, 0, 1) * 0.5;
        // A Retry-After value, clamped to 0–24 hours, sets a floor. For example, 7200 seconds
        // overrides a computed 1800.
        return TimeSpan.FromSeconds(Math.Max(seconds, Math.Clamp(retryAfter?.TotalSeconds ?? 0, 0, 24 * 3600)));
    }
}
