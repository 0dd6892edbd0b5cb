using System.Text.Json.Nodes;

namespace IxvaNo.Rmm.Agent;

// Event codes of agent.jsonl and the Application event log (event id 1000 + value).
public enum AgentEvent
{
    /// <summary>
    /// Members take implicit sequential values, so inserting or reordering one changes the logged
    /// code of every later member.
    /// </summary>
    Stopped,
    Fatal,
    StartupOrHandoffFailed,
    HandoffCompleted,
    IdentityPreserved,
    IdentityDiscarded,
    IdentityUnreadable,
    BootstrapStaged,
    BootstrapUnreadable,
    LegacyBootstrapArchived,
    CredentialSaveFailed,
    EnrollmentCleanupDeferred,
    EnrollmentTransportFailed,
    EnrollmentResponseInvalid,
    EnrollmentRejected,
    EnrollmentBodyMissing,
    EnrollmentFieldsInvalid,
    EnrollmentJsonInvalid,
    EnrollmentTokenRejected,
    EnrollmentIdentityConflict,
    WaitingForEnrollment,
    PendingApproved,
    PendingRejected,
    PendingExpired,
    PendingBlocked,
    PendingRevoked,
    Heartbeat,
    DeclarationReported,
    AuthenticationRequired,
    LocalStateBlocked,
    RotationPending,
    RotationCompleted,
    Collected,
    Uploaded,
    RustDeskStage,
    RemoteAccessUnavailable
}

/// <summary>
/// Normal is the default value, so a new worker reports Normal until its first cycle sets a status.
/// </summary>
public enum WorkerCredentialStatus
{
    Normal,
    AuthenticationRequired,
    LocalStateBlocked,
    RotationPending,
    ServerUnreachable
}

public enum RotationApiStatus
{
    Committed,
    CredentialValidityUnproven,
    IdentityMismatch,
    ActiveRotationConflict,
    OutcomeUnknown
}

public enum CredentialRotationResult
{
    Rotated,
    Pending,
    AuthenticationRequired,
    InvalidState
}

public interface IDataProtector
{
    byte[] Protect(byte[] clear);
    byte[] Unprotect(byte[] encrypted);
}

public interface IIdentityStore
{
    AgentIdentity? Load();
    void Save(AgentIdentity identity);
    void ReplaceVerified(AgentIdentity identity);
}

public interface ICollectorRunner
{
    Task<JsonObject> RunAsync(string section, CancellationToken token);
}

public interface IAgentClock
{
    DateTimeOffset UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken token);
}
