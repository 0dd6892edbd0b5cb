/*
 * Defines the agent's identity records and a file store that keeps them encrypted inside a
 * directory whose ownership and ACLs are restricted in secure mode. Every file access goes through
 * PathFor, which rejects names containing directory parts, links and reparse points, and checks
 * file ACLs when secure. Read and Write pass bytes through an IDataProtector and zero the buffers
 * afterwards. Write stages each file under a random temporary name and then moves it over the
 * target. CredentialStore keeps the identity in one file and swaps it through ReplaceVerified,
 * which reads back each copy and keeps a backup until the swap is confirmed.
 */
namespace IxvaNo.Rmm.Agent;

using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

public sealed record AgentIdentity(Guid DeviceId, Guid AgentId, string Credential)
{
    /// <summary>
    /// Replaces the compiler-generated record text so that logging or interpolating the identity
    /// does not print the credential.
    /// </summary>
    public override string ToString()
    {
        return "AgentIdentity { protected }";
    }
}

public sealed record Bootstrap(
    Guid AgentId,
    string Credential,
    string Token)
{
    public Dictionary<string, string>? OperatorMetadata { get; init; }

    /// <summary>
    /// Keeps the credential and token out of generated record text.
    /// </summary>
    public override string ToString()
    {
        return "Bootstrap { protected }";
    }
}

public sealed class DpapiProtector : IDataProtector
{
    /// <summary>
    /// Unprotect must supply the same entropy bytes that Protect used, or the call fails.
    /// </summary>
    private static readonly byte[] Entropy = "IxvaNo.Rmm.Agent.state.v1"u8.ToArray();

    public byte[] Protect(byte[] clear)
    {
        // LocalMachine scope ties the ciphertext to this machine rather than to one user account.
        return ProtectedData.Protect(clear, Entropy, DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(byte[] encrypted)
    {
        return ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
    }
}

public sealed class CredentialStore : IIdentityStore
{
    private readonly ProtectedState state;

    public CredentialStore(ProtectedState state)
    {
        this.state = state;
    }

    public AgentIdentity? Load()
    {
        return state.Read<AgentIdentity>("identity.bin");
    }

    public void Save(AgentIdentity identity)
    {
        state.Write("identity.bin", identity);
    }

    public void ReplaceVerified(AgentIdentity identity)
    {
        // Both verification passes compare with record value equality, so the IDs and the
        // credential must all match what was written.
        state.ReplaceVerified("identity.bin", identity, value => value == identity);
    }
}

public sealed class ProtectedState
{
    private readonly IDataProtector protector;

    /// <summary>
    /// When false, the directory is created without ACL changes and no ownership or ACL checks run.
    /// </summary>
    private readonly bool secure;

    public string Root { get; }

    public static string DefaultRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxvaNo",
            "RmmAgent");

    public ProtectedState(string root, IDataProtector protector, bool secure = true)
    {
        Root = root;
        this.protector = protector;
        this.secure = secure;
        // Walks from the root up through every ancestor to the drive root and refuses to start if
        // any level is a link or reparse point.
        for (DirectoryInfo? directory = new(root); directory != null; directory = directory.Parent)
            if (directory.LinkTarget is not null || (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0))
                throw new IOException("state_reparse_point");
        if (secure)
        {
            // An existing root must already pass CheckAcl before its ACL is replaced, so a
            // directory with foreign owners or grants is refused.
            if (Directory.Exists(root)) CheckAcl(new DirectoryInfo(root).GetAccessControl());
            DirectorySecurity security = new();
            // Blocks inheritance from the parent and discards inherited rules, so only the two
            // rules below remain.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            // Full control for LocalSystem and Administrators, inherited by child folders and
            // files, so files created here pick up the same rules.
            foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            if (!Directory.Exists(root)) security.CreateDirectory(root);
            new DirectoryInfo(root).SetAccessControl(security);
        }
        else Directory.CreateDirectory(root);
    }

    public string PathFor(string name)
    {
        // A name such as "sub/x.bin" fails because GetFileName returns "x.bin", which keeps every
        // path directly under Root.
        if (Path.GetFileName(name) != name) throw new InvalidDataException("invalid_state_name");
        var path = Path.Combine(Root, name);
        if (new FileInfo(path).LinkTarget is not null
            || (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
            throw new IOException("state_reparse_point");
        if (secure && File.Exists(path)) CheckAcl(new FileInfo(path).GetAccessControl());
        return path;
    }

    /// <summary>
    /// Caller-supplied metadata is trusted only after its ACL has been checked.
    /// </summary>
    public static void VerifyProtectedInput(string path)
    {
        var file = new FileInfo(path);
        for (DirectoryInfo? directory = file.Directory; directory != null; directory = directory.Parent)
            if (directory.LinkTarget is not null) throw new IOException("input_reparse_point");
        if (file.LinkTarget is not null) throw new IOException("input_reparse_point");
        CheckAcl(file.Directory!.GetAccessControl());
        CheckAcl(file.GetAccessControl());
    }

    /// <summary>
    /// The owner must be LocalSystem, Administrators or the current process user. Every Allow rule,
    /// including inherited ones, must name LocalSystem or Administrators. Deny rules are not
    /// examined.
    /// </summary>
    private static void CheckAcl(FileSystemSecurity security)
    {
        var allowed = new HashSet<string>(
        [
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value
        ]);
        SecurityIdentifier? owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier
            ?? throw new IOException("state_owner_missing");
        if (owner.Value != new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value
            && owner.Value != new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value)
        {
            using WindowsIdentity current = WindowsIdentity.GetCurrent();
            if (owner.Value != current.User?.Value)
                throw new IOException("untrusted_state_owner");
        }
        foreach (FileSystemAccessRule rule in
            security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow
                && !allowed.Contains(rule.IdentityReference.Value))
                throw new IOException("untrusted_state_acl");
    }

    public T? Read<T>(
        string name,
        Func<System.Text.Json.JsonElement, bool>? validate = null)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return default;
        // The size is checked before any bytes are loaded into memory.
        if (new FileInfo(path).Length > 2_158_592) throw new InvalidDataException("state_too_large");
        var encrypted = File.ReadAllBytes(path);
        // This starts empty so the finally block can zero it even when Unprotect throws.
        byte[] clear = [];
        try
        {
            clear = protector.Unprotect(encrypted);
            if (validate is not null)
            {
                using var document = System.Text.Json.JsonDocument.Parse(clear);
                if (!validate(document.RootElement)) throw new InvalidDataException("state_invalid");
            }
            // A JSON null literal deserializes to null and is rejected rather than returned.
            return System.Text.Json.JsonSerializer.Deserialize<T>(clear)
                ?? throw new InvalidDataException("state_invalid");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            CryptographicOperations.ZeroMemory(encrypted);
        }
    }

    public void Write<T>(string name, T value)
    {
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            // The cap applies to plaintext before protection.
            if (json.Length > 2_125_824)
                throw new InvalidDataException("state_too_large");
            var encrypted = protector.Protect(json);
            var file = PathFor(name);
            // The temporary file sits in Root beside the target, so the later move is a rename
            // inside the same directory.
            var temporary = PathFor(Guid.NewGuid() + ".tmp");
            try
            {
                // Write through and flush to disk before File.Move publishes
                // the staged file.
                using (FileStream stream = new(
                    temporary,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(encrypted);
                    stream.Flush(flushToDisk: true);
                }
                // The owner becomes Administrators; the rules inherited from Root are left in
                // place.
                if (secure)
                {
                    FileSecurity security = new FileInfo(temporary).GetAccessControl();
                    security.SetOwner(new SecurityIdentifier(
                        WellKnownSidType.BuiltinAdministratorsSid,
                        null));
                    new FileInfo(temporary).SetAccessControl(security);
                }
                // Overwrites any existing target in a single move, so readers see either the old
                // file or the new one in full.
                File.Move(temporary, file, true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encrypted);
                // This runs only if the move did not happen.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void ReplaceVerified<T>(string name, T value, Func<T, bool> verify)
    {
        // Stage and verify independently of the live name, then publish by
        // replacing the final name. Replacing the destination preserves its
        // security descriptor.
        var stagingName = Guid.NewGuid() + ".tmp";
        var staging = PathFor(stagingName);
        var destination = PathFor(name);
        var backup = PathFor(name + ".rotation-backup");
        try
        {
            Write(stagingName, value);
            // Reading the staging copy back proves it decrypts and deserializes to the expected
            // value before the live file is touched.
            if (!verify(Read<T>(stagingName)!))
                throw new InvalidDataException("identity_verification_failed");
            // A stale backup from an earlier attempt is removed first, because File.Replace writes
            // its backup under this name.
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(destination)) File.Replace(staging, destination, backup);
            else File.Move(staging, destination);
            try
            {
                // The live name is verified a second time after the swap. On failure the backup is
                // restored, or the new file is removed if there was no earlier one.
                if (!verify(Read<T>(name)!))
                    throw new InvalidDataException("identity_verification_failed");
            }
            catch
            {
                if (File.Exists(backup)) File.Move(backup, destination, true);
                else File.Delete(destination);
                throw;
            }
            // The backup is removed only after verification succeeds.
            File.Delete(backup);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    public void Delete(string name)
    {
        File.Delete(PathFor(name));
    }
}
