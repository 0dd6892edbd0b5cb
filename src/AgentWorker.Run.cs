using System.Security.Cryptography;
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public sealed partial class AgentWorker
{
    /// <summary>
    /// Loads the stored identity. Without one, it enrolls from a staged bootstrap or resumes a
    /// pending enrollment, saves the result, then enters the managed loop. Every failure path
    /// acknowledges the handoff before rethrowing, and ExecuteAsync then exits the process.
    /// </summary>
    async Task Run(CancellationToken stop)
    {
        AgentIdentity? identity;
        try
        {
            identity = credentials.Load();
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException or InvalidDataException)
        {
            log.Write(AgentEvent.IdentityUnreadable, 0);
            EnrollmentHandoff.Acknowledge(state, null, false, AgentEvent.IdentityUnreadable);
            throw;
        }
        var handoff = AgentEvent.IdentityPreserved;
        if (identity is null)
        {
            Bootstrap? bootstrap;
            PendingIdentity? pending;
            try
            {
                bootstrap = state.Read<Bootstrap>("bootstrap.bin");
                // The pending file is read only when no bootstrap is staged, so a bootstrap takes
                // precedence.
                pending = bootstrap is null ? state.Read<PendingIdentity>(PendingEnrollment.FileName) : null;
            }
            catch (Exception exception) when (exception is IOException or CryptographicException or JsonException or InvalidDataException)
            {
                log.Write(AgentEvent.BootstrapUnreadable, 0);
                EnrollmentHandoff.Acknowledge(state, null, false, AgentEvent.BootstrapUnreadable);
                throw;
            }
            // With neither source, the handoff is acknowledged as failed and identity stays null.
            // The managed loop still starts and reports LocalStateBlocked.
            if (bootstrap is null && pending is null)
            {
                EnrollmentHandoff.Acknowledge(state, null, false, AgentEvent.LocalStateBlocked);
            }
            else
            {
                identity = await EnrollAsync(bootstrap, pending, stop);
                try
                {
                    credentials.Save(identity);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException)
                {
                    log.Write(AgentEvent.CredentialSaveFailed, 0);
                    EnrollmentHandoff.Acknowledge(state, identity.AgentId, false, AgentEvent.CredentialSaveFailed);
                    throw;
                }
                // Cleanup runs only after Save succeeds, so a failed save leaves the bootstrap or
                // pending file for the next start.
                if (bootstrap is not null) EnrollmentHandoff.Cleanup(state, identity, log);
                else state.Delete(PendingEnrollment.FileName);
                handoff = AgentEvent.HandoffCompleted;
            }
        }
        if (identity is not null) EnrollmentHandoff.Acknowledge(state, identity.AgentId, true, handoff);
        await RunManagedAsync(stop);
    }

    async Task<AgentIdentity> EnrollAsync(Bootstrap? bootstrap, PendingIdentity? pending, CancellationToken stop)
    {
        var acknowledged = false;
        // Every code is logged, but only the first WaitingForEnrollment acknowledges the handoff.
        // It is reached only on the pending path, where pending is non-null.
        void Observe(AgentEvent code)
        {
            log.Write(code, 0);
            if (code != AgentEvent.WaitingForEnrollment || acknowledged) return;
            acknowledged = true;
            EnrollmentHandoff.Acknowledge(state, pending!.AgentId, true, code);
        }
        // Loops until an identity is returned or stop is cancelled. failures counts errors for
        // backoff and is never reset here.
        for (var failures = 0; ;)
        {
            TimeSpan delay;
            try
            {
                var identity = bootstrap is not null ? await api.EnrollAsync(bootstrap, stop) : await api.PollPendingAsync(pending!, stop, Observe);
                if (identity is not null) return identity;
                // A null result means enrollment is still pending; that wait uses the heartbeat
                // interval, not backoff.
                delay = TimeSpan.FromSeconds(options.HeartbeatSeconds);
            }
            catch (ApiFailure failure)
            {
                log.Write(failure.Code, failure.Status);
                if (!failure.Transient) EnrollmentHandoff.Acknowledge(state, null, false, failure.Code);
                delay = RetryPolicy.Delay(++failures, Random.Shared.NextDouble(), failure.RetryAfter);
            }
            catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !stop.IsCancellationRequested))
            {
                log.Write(AgentEvent.EnrollmentTransportFailed, 0);
                delay = RetryPolicy.Delay(++failures, Random.Shared.NextDouble());
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or KeyNotFoundException or FormatException or CryptographicException)
            {
                log.Write(AgentEvent.EnrollmentResponseInvalid, 0);
                delay = RetryPolicy.Delay(++failures, Random.Shared.NextDouble());
            }
            await lifecycleClock.DelayAsync(delay, stop);
        }
    }
}
