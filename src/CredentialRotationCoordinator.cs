/*
 * Rotates the agent's credential as a two-step exchange that can survive a crash. An exclusive
 * lock file keeps rotations on the same state directory from running at once. A fresh random
 * candidate is written to the pending file before the server is called, so a run interrupted after
 * the server accepted it resumes with that same candidate instead of minting a new one. The stored
 * identity is replaced only after a Committed reply, and the pending file is deleted only after
 * that. Listed I/O, crypto, JSON and argument failures all become InvalidState.
 */
namespace IxvaNo.Rmm.Agent;

using System.Security.Cryptography;
using System.Text.Json;

public sealed class CredentialRotationCoordinator
{
    /// <summary>
    /// The presence of this file is what marks a run as recovery. It stays on disk through every
    /// outcome except Rotated.
    /// </summary>
    public const string PendingFile = "credential-rotation.bin";

    private readonly ProtectedState state;

    private readonly ApiClient api;

    public CredentialRotationCoordinator(ProtectedState state, ApiClient api)
    {
        this.state = state;
        this.api = api;
    }

    public async Task<CredentialRotationResult> RotateAsync(CancellationToken token)
    {
        // FileShare.None makes a second concurrent rotation fail to open the lock with an
        // IOException, which the catch turns into InvalidState. The using declaration holds the
        // lock until the method returns.
        try
        {
            using FileStream rotationLock = new(
                state.PathFor("credential-rotation.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            CredentialStore store = new(state);
            AgentIdentity? identity = store.Load();
            // Nothing is sent unless a stored identity exists with both IDs set and a credential
            // that RotationCredentialFormat accepts.
            if (identity is null
                || identity.DeviceId == Guid.Empty
                || identity.AgentId == Guid.Empty
                || !RotationCredentialFormat.Valid(identity.Credential))
                return CredentialRotationResult.InvalidState;

            PendingCredentialRotation? pending = null;
            if (File.Exists(state.PathFor(PendingFile)))
            {
                // The validator runs on the raw JSON before deserialization. The sorted property
                // names must equal exactly these five, with none missing and none extra.
                // created_at must end in Z or carry a ±hh:mm offset; for "…+02:00", [^3] is ':'
                // and [^6] is '+'.
                pending = state.Read<PendingCredentialRotation>(PendingFile, json =>
                    json.ValueKind == JsonValueKind.Object
                    && json.EnumerateObject().Select(p => p.Name).OrderBy(p => p)
                    .SequenceEqual(["agent_id", "candidate", "created_at", "device_id", "schema_version"])
                    && json.GetProperty("created_at").GetString() is
                    {
                        } createdAt
                    && (createdAt.EndsWith('Z') || createdAt.Length >= 6
                        && createdAt[^3] == ':'
                        && createdAt[^6] is '+' or '-'))
                    ?? throw new InvalidDataException("rotation_state_invalid");
            }

            bool recovery = pending is not null;
            if (pending is null)
            {
                // The 32 random bytes encode to 44 base64 characters ending in one '='. Trimming
                // the padding and swapping '+' and '/' leaves a 43-character URL-safe candidate.
                byte[] material = RandomNumberGenerator.GetBytes(32);
                try
                {
                    pending = new(
                        1,
                        identity.DeviceId,
                        identity.AgentId,
                        Convert.ToBase64String(material)
                            .TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                        DateTimeOffset.UtcNow);
                    // The candidate is persisted before any network call. If the server accepts it
                    // and the process then dies, the next run finds it here.
                    state.Write(PendingFile, pending);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(material);
                }
            }

            // This check also covers a recovered file that may belong to a different device or
            // agent than the current identity.
            if (pending.SchemaVersion != 1
                || pending.DeviceId != identity.DeviceId
                || pending.AgentId != identity.AgentId
                || pending.CreatedAt == default
                || !RotationCredentialFormat.Valid(pending.Candidate))
                return CredentialRotationResult.InvalidState;

            // A crash after a newly accepted rotation but before local
            // replacement is recovered with the pending candidate as the source.
            // If that source is stale, the current credential and the same
            // candidate are the second probe.
            RotationReply reply = await api.RotateCredentialAsync(
                identity.DeviceId,
                recovery ? pending.Candidate : identity.Credential,
                pending.Candidate,
                token);
            // When the current credential already equals the candidate, the retry would resend the
            // identical pair, so it is skipped.
            if (recovery
                && reply.Status == RotationApiStatus.CredentialValidityUnproven
                && identity.Credential != pending.Candidate)
                reply = await api.RotateCredentialAsync(
                    identity.DeviceId,
                    identity.Credential,
                    pending.Candidate,
                    token);
            // The pending file is kept, so a later call retries as recovery with the same
            // candidate.
            if (reply.Status == RotationApiStatus.CredentialValidityUnproven)
                return CredentialRotationResult.AuthenticationRequired;
            if (reply.Status != RotationApiStatus.Committed)
                return CredentialRotationResult.Pending;

            // The identity is replaced before the pending file is deleted. A crash between the two
            // leaves identity.Credential equal to the candidate, and the next recovery call then
            // presents the candidate as its source.
            store.ReplaceVerified(identity with { Credential = pending.Candidate });
            state.Delete(PendingFile);
            return CredentialRotationResult.Rotated;
        }
        catch (Exception ex) when (ex is IOException
            or InvalidDataException
            or UnauthorizedAccessException
            or CryptographicException
            or JsonException
            or InvalidOperationException
            or ArgumentException)
        {
            // Exceptions not listed here, such as OperationCanceledException from the token,
            // propagate to the caller.
            return CredentialRotationResult.InvalidState;
        }
    }
}
