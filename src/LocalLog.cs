using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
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
            using var _ = AcquireWriter();
            var current = _state.PathFor("agent.jsonl");
            if (File.Exists(current) && new FileInfo(current).Length >= 1024 * 1024)
            {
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
    public static void Write(AgentEvent code, int status = 0) { if (!OperatingSystem.IsWindows() || code is AgentEvent.WaitingForEnrollment or AgentEvent.PendingApproved or AgentEvent.PendingRejected) return; try { var severity = code is AgentEvent.AuthenticationRequired or AgentEvent.Fatal or AgentEvent.BootstrapUnreadable or AgentEvent.IdentityUnreadable or AgentEvent.EnrollmentTransportFailed or AgentEvent.EnrollmentResponseInvalid or AgentEvent.CredentialSaveFailed or AgentEvent.StartupOrHandoffFailed or AgentEvent.EnrollmentRejected or AgentEvent.EnrollmentBodyMissing or AgentEvent.EnrollmentFieldsInvalid or AgentEvent.EnrollmentJsonInvalid or AgentEvent.EnrollmentTokenRejected or AgentEvent.EnrollmentIdentityConflict or AgentEvent.EnrollmentCleanupDeferred ? EventLogEntryType.Error : EventLogEntryType.Information; EventLog.WriteEntry(Source, JsonSerializer.Serialize(new { code = code.ToString(), status }), severity, 1000 + (int)code); } catch { } }
}

public static class OperatorMetadata
{
    public static Dictionary<string, string> Validate(Dictionary<string, string> data)
    {
        var limits = new Dictionary<string, int> { ["employee"] = 120, ["company"] = 200, ["department"] = 200, ["location"] = 200, ["phone"] = 60, ["note"] = 500, ["privacy_notice"] = 40 };
        if (data.Any(p => !limits.TryGetValue(p.Key, out var max) || p.Value is null || p.Value.Length > max || p.Value.Any(char.IsControl))) throw new InvalidDataException("metadata_invalid");
        return data;
    }
    public static void Stage(ProtectedState state, string path)
    {
        ServiceSetup.RequireStopped();
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > 16384 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("metadata_invalid");
        var metadata = Validate(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? throw new InvalidDataException("metadata_invalid"));
        state.Write("operator-metadata.bin", metadata); File.Delete(path);
    }
}

public sealed record PendingIdentity(Guid AgentId, byte[] PrivateKey, Dictionary<string, string> Metadata)
{
    public override string ToString() => "PendingIdentity { protected }";
}
public static class PendingEnrollment
{
    public const string FileName = "pending.bin";
    public static void Stage(ProtectedState state, Dictionary<string, string> metadata)
    {
        if (new CredentialStore(state).Load() is not null || state.Read<Bootstrap>("bootstrap.bin", null) is not null || state.Read<PendingIdentity>(FileName, null) is not null) return;
        metadata["privacy_notice"] = "technical-inventory-v1";
        using var rsa = RSA.Create(3072);
        metadata["hostname"] = Environment.MachineName; metadata["agent_version"] = ApiClient.ThisVersion(); metadata["domain"] = Environment.UserDomainName; metadata["user"] = Environment.UserName;
        state.Write(FileName, new PendingIdentity(Guid.NewGuid(), rsa.ExportPkcs8PrivateKey(), metadata));
        if (state.Read<PendingIdentity>(FileName, null) is null) throw new IOException("pending_readback_failed");
    }
    public static async Task<AgentIdentity?> Poll(HttpClient http, PendingIdentity pending, CancellationToken stop, Action<AgentEvent>? observe = null)
    {
        using var key = RSA.Create(); key.ImportPkcs8PrivateKey(pending.PrivateKey, out _);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var challengeRequest = new HttpRequestMessage(HttpMethod.Post, "agent/bootstrap/challenge") { Content = ApiClient.BufferedJson(new { public_key = publicKey }) };
        using var challengeResponse = await http.SendAsync(challengeRequest, stop); await ApiClient.Check(challengeResponse, stop);
        using var challenge = JsonDocument.Parse(await challengeResponse.Content.ReadAsStringAsync(stop));
        var encrypted = JsonSerializer.SerializeToUtf8Bytes(new { version = "ixvano.pending.v1", challenge_id = challenge.RootElement.GetProperty("challenge_id").GetString(), nonce = challenge.RootElement.GetProperty("nonce").GetString(), request_id = Guid.NewGuid(), agent_id = pending.AgentId, metadata = pending.Metadata });
        using var request = new HttpRequestMessage(HttpMethod.Post, "agent/bootstrap/pending") { Content = ApiClient.BufferedJson(new { public_key = publicKey, encrypted_request = Convert.ToBase64String(encrypted), signature = Convert.ToBase64String(key.SignData(encrypted, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }) };
        using var response = await http.SendAsync(request, stop); await ApiClient.Check(response, stop); using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(stop));
        var state = data.RootElement.GetProperty("state").GetString(); observe?.Invoke(state switch { "pending" => AgentEvent.WaitingForEnrollment, "approved" => AgentEvent.PendingApproved, "rejected" => AgentEvent.PendingRejected, "expired" => AgentEvent.PendingExpired, "blocked" => AgentEvent.PendingBlocked, "revoked" => AgentEvent.PendingRevoked, _ => throw new InvalidDataException("pending_response_invalid") });
        if (state != "approved") return null;
        var agent = data.RootElement.GetProperty("agent_id").GetGuid(); var device = data.RootElement.GetProperty("device_id").GetGuid();
        var raw = key.Decrypt(Convert.FromBase64String(data.RootElement.GetProperty("credential_envelope").GetString()!), RSAEncryptionPadding.OaepSHA256);
        try { var secret = Encoding.ASCII.GetString(raw); if (agent != pending.AgentId || device == Guid.Empty || secret.Length != 43 || secret.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new InvalidDataException("pending_response_invalid"); return new AgentIdentity(device, agent, secret); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}

public static class PrivacyContract
{
    public const int MaxPayloadBytes = 2093056;
    private static readonly JsonElement Schema = Load();
    private static JsonElement Load()
    {
        var assembly = typeof(PrivacyContract).Assembly;
        using var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("inventory-contract.json")));
        using var document = JsonDocument.Parse(stream!); return document.RootElement.Clone();
    }
    public static void Validate(JsonElement payload)
    {
        if (Encoding.UTF8.GetByteCount(payload.GetRawText()) > MaxPayloadBytes) throw new InvalidDataException("inventory_too_large");
        Check(payload, Schema);
    }
    private static void Check(JsonElement value, JsonElement schema)
    {
        var kind = value.ValueKind switch { JsonValueKind.Object => "object", JsonValueKind.Array => "array", JsonValueKind.String => "string", JsonValueKind.Number => value.TryGetInt64(out _) ? "integer" : "number", JsonValueKind.True or JsonValueKind.False => "boolean", JsonValueKind.Null => "null", _ => "invalid" };
        var types = schema.GetProperty("type").ValueKind == JsonValueKind.Array ? schema.GetProperty("type").EnumerateArray().Select(t => t.GetString()!).ToArray() : new[] { schema.GetProperty("type").GetString()! };
        if (!types.Contains(kind) && !(kind == "integer" && types.Contains("number"))) Fail();
        if (schema.TryGetProperty("const", out var constant) && value.GetRawText() != constant.GetRawText()) Fail();
        if (kind == "object")
        {
            var properties = schema.GetProperty("properties");
            if (schema.TryGetProperty("required", out var required))
                foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _)) Fail();
            var seen = new HashSet<string>();
            foreach (var property in value.EnumerateObject())
            {
                if (!seen.Add(property.Name) || !properties.TryGetProperty(property.Name, out var item)) { Fail(); continue; }
                Check(property.Value, item);
            }
            return;
        }
        if (kind == "array")
        {
            var count = value.GetArrayLength();
            if (count > schema.GetProperty("maxItems").GetInt32()) Fail();
            foreach (var item in value.EnumerateArray()) Check(item, schema.GetProperty("items"));
            return;
        }
        if (kind == "string" && value.GetString()!.Length > schema.GetProperty("maxLength").GetInt32()) Fail();
        if ((kind == "number" || kind == "integer") && schema.TryGetProperty("minimum", out var minimum) && value.GetDouble() < minimum.GetDouble()) Fail();
    }
    private static void Fail() { throw new InvalidDataException("inventory_privacy_contract_rejected"); }
}

public sealed record RemoteMaterial(Guid Generation, string Password, bool Uploaded, bool Applied = false)
{
    public override string ToString() => "RemoteMaterial { protected }";
}
