using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public static class OperatorMetadata
{
    public static Dictionary<string, string> Validate(Dictionary<string, string> data)
    {
        var limits = new Dictionary<string, int> { ["employee"] = 120, ["company"] = 200, ["department"] = 200, ["location"] = 200, ["phone"] = 60, ["note"] = 500, ["privacy_notice"] = 40 };
        // Unknown keys, null values, control characters or values over their limit in UTF-16
        // characters are rejected; an empty dictionary passes.
        if (data.Any(p => !limits.TryGetValue(p.Key, out var max) || p.Value is null || p.Value.Length > max || p.Value.Any(char.IsControl))) throw new InvalidDataException("metadata_invalid");
        return data;
    }
    public static void Stage(ProtectedState state, string path)
    {
        // The service must be stopped so it cannot read operator-metadata.bin while it is being
        // replaced.
        ServiceSetup.RequireStopped();
        var file = new FileInfo(path);
        // Size and reparse checks happen before any content is read.
        if (!file.Exists || file.Length > 16384 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("metadata_invalid");
        var metadata = Validate(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? throw new InvalidDataException("metadata_invalid"));
        // The source file is deleted only after the protected copy has been written.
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
        // Any existing identity, bootstrap or pending file ends the call, so no new key replaces
        // one that may already have been sent.
        if (new CredentialStore(state).Load() is not null || state.Read<Bootstrap>("bootstrap.bin", null) is not null || state.Read<PendingIdentity>(FileName, null) is not null) return;
        // These keys are added after validation and are not in its limits, so Validate would
        // reject this dictionary. The caller's dictionary is changed in place.
        metadata["privacy_notice"] = "technical-inventory-v1";
        using var rsa = RSA.Create(3072);
        metadata["hostname"] = Environment.MachineName; metadata["agent_version"] = ApiClient.ThisVersion(); metadata["domain"] = Environment.UserDomainName; metadata["user"] = Environment.UserName;
        state.Write(FileName, new PendingIdentity(Guid.NewGuid(), rsa.ExportPkcs8PrivateKey(), metadata));
        // Reading back proves the staged key can be unprotected before setup continues.
        if (state.Read<PendingIdentity>(FileName, null) is null) throw new IOException("pending_readback_failed");
    }
    public static async Task<AgentIdentity?> Poll(HttpClient http, PendingIdentity pending, CancellationToken stop, Action<AgentEvent>? observe = null)
    {
        // The public key is derived from the stored private key on every poll, so each poll sends
        // the same key.
        using var key = RSA.Create(); key.ImportPkcs8PrivateKey(pending.PrivateKey, out _);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var challengeRequest = new HttpRequestMessage(HttpMethod.Post, "agent/bootstrap/challenge") { Content = ApiClient.BufferedJson(new { public_key = publicKey }) };
        using var challengeResponse = await http.SendAsync(challengeRequest, stop); await ApiClient.Check(challengeResponse, stop);
        using var challenge = JsonDocument.Parse(await challengeResponse.Content.ReadAsStringAsync(stop));
        // The signature covers exactly these bytes, sent base64-encoded; serializing them again
        // would not match.
        var encrypted = JsonSerializer.SerializeToUtf8Bytes(new { version = "ixvano.pending.v1", challenge_id = challenge.RootElement.GetProperty("challenge_id").GetString(), nonce = challenge.RootElement.GetProperty("nonce").GetString(), request_id = Guid.NewGuid(), agent_id = pending.AgentId, metadata = pending.Metadata });
        using var request = new HttpRequestMessage(HttpMethod.Post, "agent/bootstrap/pending") { Content = ApiClient.BufferedJson(new { public_key = publicKey, encrypted_request = Convert.ToBase64String(encrypted), signature = Convert.ToBase64String(key.SignData(encrypted, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) }) };
        using var response = await http.SendAsync(request, stop); await ApiClient.Check(response, stop); using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(stop));
        // An unknown state throws before any event is reported.
        var state = data.RootElement.GetProperty("state").GetString(); observe?.Invoke(state switch { "pending" => AgentEvent.WaitingForEnrollment, "approved" => AgentEvent.PendingApproved, "rejected" => AgentEvent.PendingRejected, "expired" => AgentEvent.PendingExpired, "blocked" => AgentEvent.PendingBlocked, "revoked" => AgentEvent.PendingRevoked, _ => throw new InvalidDataException("pending_response_invalid") });
        if (state != "approved") return null;
        var agent = data.RootElement.GetProperty("agent_id").GetGuid(); var device = data.RootElement.GetProperty("device_id").GetGuid();
        // Decrypting needs the pending private key, which never leaves this device.
        var raw = key.Decrypt(Convert.FromBase64String(data.RootElement.GetProperty("credential_envelope").GetString()!), RSAEncryptionPadding.OaepSHA256);
        // The approval is accepted only for this staged agent id and a non-empty device id, with a
        // 43-character secret in the base64url alphabet.
        try { var secret = Encoding.ASCII.GetString(raw); if (agent != pending.AgentId || device == Guid.Empty || secret.Length != 43 || secret.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new InvalidDataException("pending_response_invalid"); return new AgentIdentity(device, agent, secret); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
