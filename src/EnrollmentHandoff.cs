/*
 * Stages an enrollment token from a protected input file into protected state, installs the
 * service with either an existing credential's identity or the staged one, and later removes the
 * input and staging files. Stage checks the input file, then reuses the stored bootstrap only if
 * it carries the same token; otherwise it archives it and creates a fresh agent id and random
 * value. It then records the input path, the token's SHA-256 digest and the agent id, which
 * Cleanup uses to delete the source file only if it is unchanged. Acknowledge and Matches form a
 * nonce handshake: the service answers a pending startup request, and the requester accepts the
 * answer only when nonce, success and any expected agent id agree.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxvaNo.Rmm.Agent;

public sealed record StartupResult(Guid Nonce, Guid? AgentId, bool Success, AgentEvent Code);
/// <summary>
/// Links the token file's full path and the hex SHA-256 of its trimmed contents to the agent id, so
/// Cleanup can tell whether the file still holds the staged token.
/// </summary>
public sealed record EnrollmentInput(string Path, string Digest, Guid AgentId);

public static class EnrollmentHandoff
{
    public const string RequestFile = "startup-request.bin", ResultFile="startup-result.bin";
    public static Bootstrap Stage(ProtectedState state,string input)
    {
        ServiceSetup.RequireStopped();
        string source=Path.GetFullPath(input); ProtectedState.VerifyProtectedInput(source);
        var info=new FileInfo(source);
        // Rejects a missing file, one over 512 bytes, or one whose ACL still inherits rules
        // (AreAccessRulesProtected is false).
        if(!info.Exists || info.Length>512 || !info.GetAccessControl().AreAccessRulesProtected)throw new InvalidDataException("invalid_enrollment_input");
        string token=File.ReadAllText(source).Trim();
        // After trimming, the token must be 32 to 128 characters drawn only from letters, digits,
        // '_' and '-'; a 31-character token is rejected.
        if(!Regex.IsMatch(token,"^[A-Za-z0-9_-]{32,128}$"))throw new InvalidDataException("invalid_token_format");
        if(new CredentialStore(state).Load()is not null)throw new InvalidOperationException("already_enrolled");
        // Different enrollment tokens must use different identities. Existing files are read leniently.
        Bootstrap? current;
        // A failed decrypt, parse or format check archives the old file; a plain null read starts
        // fresh without archiving anything.
        try{current=state.Read<Bootstrap>("bootstrap.bin");}catch(Exception ex) when(ex is CryptographicException or JsonException or InvalidDataException)
        {ArchiveLegacy(state);current=null;}
        if(current is not null && current.Token!=token){ArchiveLegacy(state);current=null;}
        // The fresh value is 32 random bytes in unpadded base64url: 44 base64 characters minus one
        // '=' gives 43.
        var bootstrap=current ?? new Bootstrap(Guid.NewGuid(),Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_'),token);
        // Only a newly created bootstrap picks up operator metadata; a reused one keeps the
        // metadata it already had.
        if(current is null)bootstrap=bootstrap with{OperatorMetadata=state.Read<Dictionary<string,string>>("operator-metadata.bin")};
        state.Write("bootstrap.bin",bootstrap);
        // Reads the file back and compares JSON forms, so a write that does not round-trip stops
        // staging before the input record is written.
        if(JsonSerializer.Serialize(state.Read<Bootstrap>("bootstrap.bin"))!=JsonSerializer.Serialize(bootstrap))throw new IOException("staging_readback_failed");
        var expected=new EnrollmentInput(source,TokenDigest(token),bootstrap.AgentId);
        var existing=state.Read<EnrollmentInput>("enrollment-input.bin");
        // A differing earlier record is renamed rather than overwritten, so Cleanup can still
        // delete the source file it names.
        if(existing is not null && existing!=expected){File.Move(state.PathFor("enrollment-input.bin"),state.PathFor($"legacy-enrollment-input-{Guid.NewGuid():N}.bin"));}
        state.Write("enrollment-input.bin",expected);
        return bootstrap;
    }
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string TokenDigest(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    private static void ArchiveLegacy(ProtectedState state)
    {
        string path=state.PathFor("bootstrap.bin");
        // With no bootstrap file there is nothing to archive and nothing is logged.
        if(!File.Exists(path))return;
        File.Move(path,state.PathFor($"legacy-bootstrap-{Guid.NewGuid():N}.bin"));
        new LocalLog(state).Write(AgentEvent.LegacyBootstrapArchived);
    }
    public static void Cleanup(ProtectedState state,AgentIdentity identity,LocalLog log)
    {
        try
        {
            var input=state.Read<EnrollmentInput>("enrollment-input.bin");
            if(input is not null)
            {
                // An id mismatch throws into the catch below, so every file is kept and cleanup is
                // only logged as deferred.
                if(input.AgentId!=identity.AgentId)throw new IOException("cleanup_identity_mismatch");
                CleanupInput(input);
                state.Delete("enrollment-input.bin");
            }
            foreach(var path in Directory.EnumerateFiles(state.Root,"legacy-enrollment-input-*.bin"))
            {
                var file=Path.GetFileName(path);
                var old=state.Read<EnrollmentInput>(file);
                if(old is not null)CleanupInput(old);
                state.Delete(file);
            }
            state.Delete("bootstrap.bin");
            state.Delete("operator-metadata.bin");
            foreach(var path in Directory.EnumerateFiles(state.Root,"legacy-bootstrap-*.bin"))state.Delete(Path.GetFileName(path));
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException)
        {log.Write(AgentEvent.EnrollmentCleanupDeferred);}
    }
    private static void CleanupInput(EnrollmentInput input)
    {
        // A source file that is already gone counts as cleaned.
        if(!File.Exists(input.Path))return;
        ProtectedState.VerifyProtectedInput(input.Path);
        // The file is deleted only while it stays within 512 bytes and still hashes to the
        // recorded digest; a file edited after staging is left in place.
        if(new FileInfo(input.Path).Length>512 || TokenDigest(File.ReadAllText(input.Path).Trim())!=input.Digest)throw new IOException("cleanup_input_changed");
        File.Delete(input.Path);
    }
    public static void InstallWithEnrollment(ProtectedState state,string input,LocalLog log)
    {
        ServiceSetup.RequireStopped();
        var existing=new CredentialStore(state).Load();
        // With credentials already stored, the service is reinstalled under that agent id and no
        // token is staged.
        if(existing is not null){ServiceSetup.Install(state,existing.AgentId);log.Write(AgentEvent.IdentityPreserved);return;}
        var staged=Stage(state,input);log.Write(AgentEvent.BootstrapStaged);
        ServiceSetup.Install(state,staged.AgentId);log.Write(AgentEvent.HandoffCompleted);
    }
    public static void Acknowledge(ProtectedState state,Guid? agentId,bool success,AgentEvent code)
    {
        // Without a pending request nothing is written, and the identity check is not reached.
        var request=state.Read<StartupRequest>(RequestFile); if(request is null)return;
        if(!WindowsIdentity.GetCurrent().IsSystem)throw new InvalidOperationException("service_identity_not_system");
        // Success is downgraded when the request names an agent id that differs; for example,
        // expected A with agentId B writes false.
        success=success && (request.ExpectedAgentId==null || request.ExpectedAgentId==agentId);
        state.Write(ResultFile,new StartupResult(request.Nonce,agentId,success,code));
    }
    public static bool Matches(StartupRequest request,StartupResult result)
    {
        return result.Nonce==request.Nonce && result.Success && (request.ExpectedAgentId==null || request.ExpectedAgentId==result.AgentId);
    }
}
