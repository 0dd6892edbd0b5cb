/*
 * Checks the shape of a rotation candidate credential and holds a pending rotation's fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace IxvaNo.Rmm.Agent;

internal static class RotationCredentialFormat
{
 public static bool Valid(string? value)
 {
  // 43 URL-safe characters is the unpadded Base64 length of 32 bytes, which padded is 44 with one
  // "=".
  if(value is null||value.Length!=43||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'))return false;
  var raw=Array.Empty<byte>();
  // Re-encoding and comparing rejects strings whose last character has nonzero spare bits; the
  // decoded bytes are cleared afterwards.
  try{raw=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+"=");return raw.Length==32&&Convert.ToBase64String(raw).TrimEnd('=').Replace('+','-').Replace('/','_')==value;}
  catch(FormatException){return false;}finally{CryptographicOperations.ZeroMemory(raw);}
 }
}
public sealed record PendingCredentialRotation(
 [property:System.Text.Json.Serialization.JsonPropertyName("schema_version")] int SchemaVersion,
 [property:System.Text.Json.Serialization.JsonPropertyName("device_id")] Guid DeviceId,
 [property:System.Text.Json.Serialization.JsonPropertyName("agent_id")] Guid AgentId,
 [property:System.Text.Json.Serialization.JsonPropertyName("candidate")] string Candidate,
 [property:System.Text.Json.Serialization.JsonPropertyName("created_at")] DateTimeOffset CreatedAt)
{
 /// <summary>
 /// Replaces the default record text so the candidate is never printed.
 /// </summary>
 public override string ToString()=>"PendingCredentialRotation { protected }";
}
