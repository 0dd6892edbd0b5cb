/*
 * Sends the agent's calls to the management API: enrollment, heartbeats, inventory uploads and
 * credential rotation. Remote-access sync and pending-enrollment polling are handed to other
 * classes. Bodies are serialized to bytes up front, and responses are read under a 64 KiB cap
 * before parsing. Failed statuses go through Check, which throws ApiFailure. A successful
 * heartbeat sets whether the server takes extended inventory, and later uploads read that flag, so
 * a heartbeat should come first.
 */
using System.Net.Http.Headers; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Security.Cryptography;
namespace IxvaNo.Rmm.Agent;
/// <summary>
/// Redirects and cookies are off, each call gets 45 seconds and buffered responses are capped at 64
/// KiB; supportsExtendedInventory starts false and changes only after a heartbeat parses.
/// </summary>
public sealed class ApiClient { HttpClient http; bool supportsExtendedInventory; public ApiClient(HttpClient http){this.http=http;} public static HttpClient CreateHttpClient()=>new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){BaseAddress=new Uri("https://agent-api.example:18443/api/v1/"),Timeout=TimeSpan.FromSeconds(45),MaxResponseContentBufferSize=64*1024};
 public Task SyncRemoteAsync(AgentIdentity identity,ProtectedState state,CancellationToken stop)=>RustDeskAccess.Sync(http,identity,state,stop);
 public Task<AgentIdentity?> PollPendingAsync(PendingIdentity pending,CancellationToken stop,Action<AgentEvent>? observe)=>PendingEnrollment.Poll(http,pending,stop,observe);
 /// <summary>
 /// The reply must echo the bootstrap agent id and credential with a non-empty device id, or this
 /// throws instead of returning an identity. Missing metadata is sent as an empty object.
 /// </summary>
 public async Task<AgentIdentity> EnrollAsync(Bootstrap bootstrap,CancellationToken token){var body=new{token=bootstrap.Token,agent_id=bootstrap.AgentId,credential=bootstrap.Credential,hostname=Environment.MachineName,agent_version=ThisVersion(),operator_metadata=bootstrap.OperatorMetadata??new Dictionary<string,string>()};using var request=new HttpRequestMessage(HttpMethod.Post,"agent/enroll"){Content=BufferedJson(body)};using var response=await http.SendAsync(request,token);await Check(response,token);var text=await response.Content.ReadAsStringAsync(token);using var document=JsonDocument.Parse(text);var identity=new AgentIdentity(document.RootElement.GetProperty("device_id").GetGuid(),document.RootElement.GetProperty("agent_id").GetGuid(),document.RootElement.GetProperty("credential").GetString()!);if(identity.DeviceId==Guid.Empty||identity.AgentId!=bootstrap.AgentId||identity.Credential!=bootstrap.Credential)throw new InvalidDataException("enrollment_response_invalid");return identity;}
 public async Task<HeartbeatReply> HeartbeatAsync(AgentIdentity identity,JsonElement rustDesk,CancellationToken token,Dictionary<string,string>? declaration=null)
 {
  using var request=Authorized(HttpMethod.Post,$"agent/devices/{identity.DeviceId}/heartbeat",identity);
  // setup_declaration is added only when a declaration is passed; otherwise the field is left out
  // of the body rather than sent as null.
  request.Content=declaration==null?BufferedJson(new{observed_at=DateTimeOffset.UtcNow,agent_version=ThisVersion(),observed_hostname=Environment.MachineName,rustdesk=rustDesk}):BufferedJson(new{observed_at=DateTimeOffset.UtcNow,agent_version=ThisVersion(),observed_hostname=Environment.MachineName,rustdesk=rustDesk,setup_declaration=declaration});
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  // Rejected credentials throw here, before Check, so no retry delay or server error code is
  // attached.
  if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new ApiFailure((int)response.StatusCode,null,AgentEvent.EnrollmentRejected);
  await Check(response,token);
  var payload=await ReadBoundedAsync(response,token);using var document=JsonDocument.Parse(payload);
  // Extended inventory is on only when inventory_extensions is an array containing the string
  // "system-v1"; a missing or malformed field turns it off for later uploads.
  supportsExtendedInventory=document.RootElement.TryGetProperty("inventory_extensions",out var extensions)&&extensions.ValueKind==JsonValueKind.Array&&extensions.EnumerateArray().Any(x=>x.ValueKind==JsonValueKind.String&&x.GetString()=="system-v1");
  bool rotation=false;
  // When present, credential_rotation must be an object with exactly the keys required and
  // schema_version (sorted, so order doesn't matter), version 1 and a boolean required; anything
  // else throws, while absence means no rotation.
  if(document.RootElement.TryGetProperty("credential_rotation",out var contract)&&(contract.ValueKind!=JsonValueKind.Object||contract.EnumerateObject().Select(p=>p.Name).OrderBy(p=>p).SequenceEqual(new[]{"required","schema_version"})==false||contract.GetProperty("schema_version").GetInt32()!=1||contract.GetProperty("required").ValueKind is not(JsonValueKind.True or JsonValueKind.False)))
   throw new InvalidDataException("heartbeat_contract_invalid");
  if(document.RootElement.TryGetProperty("credential_rotation",out contract))rotation=contract.GetProperty("required").GetBoolean();
  // Only a literal true blocks; false, a string or absence count as not blocked.
  var blocked=document.RootElement.TryGetProperty("blocked",out var blockedValue)&&blockedValue.ValueKind==JsonValueKind.True;
  return new HeartbeatReply(rotation,blocked);
 }
 public async Task UploadInventoryAsync(AgentIdentity identity,PendingInventory item,CancellationToken token){PrivacyContract.Validate(item.Payload);using var request=Authorized(HttpMethod.Put,$"agent/devices/{identity.DeviceId}/inventory",identity);
 var payload=InventoryForServer(item.Payload,supportsExtendedInventory);
  // Extended uploads use the item id as the key; otherwise the key is the first 16 bytes of
  // SHA-256 over the id plus a fixed suffix, so retries of one item reuse a stable key kept apart
  // from the extended one.
  var key=supportsExtendedInventory?item.Id:new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(item.Id+":legacy-inventory-v1")).AsSpan(0,16)); request.Headers.Add("Idempotency-Key",key.ToString());request.Content=BufferedJson(payload);using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new ApiFailure((int)response.StatusCode,null,AgentEvent.EnrollmentRejected);await Check(response,token);}

 /// <summary>
 /// Extended servers get the payload as is; otherwise a parsed copy loses motherboard,
 /// activation_status, antivirus and each collector's error_code, and absent sections are skipped
 /// by the null-conditional calls.
 /// </summary>
 public static JsonElement InventoryForServer(JsonElement payload,bool extended)
 {
  if(extended)return payload;
  var node=JsonNode.Parse(payload.GetRawText())!.AsObject();
  node["firmware"]?.AsObject().Remove("motherboard");
  node["os"]?.AsObject().Remove("activation_status");
  node["security"]?.AsObject().Remove("antivirus");
  if(node["agent"]?["collectors"]is JsonArray collectors)foreach(var collector in collectors)collector?.AsObject().Remove("error_code");
  return JsonSerializer.SerializeToElement(node);
 }
 static HttpRequestMessage Authorized(HttpMethod method,string path,AgentIdentity identity){var request=new HttpRequestMessage(method,path);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",identity.Credential);return request;}
 /// <summary>
 /// A byte array gives a fixed Content-Length; the web defaults' camelCase naming leaves the
 /// lower-case snake_case names used here unchanged.
 /// </summary>
 public static HttpContent BufferedJson<T>(T value)=>new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value,new JsonSerializerOptions(JsonSerializerDefaults.Web))){Headers={ContentType=new MediaTypeHeaderValue("application/json"){CharSet="utf-8"}}};
 public static async Task Check(HttpResponseMessage response,CancellationToken token)
 {
  if(response.IsSuccessStatusCode)return;
  // Retry-After in seconds is used directly, a date becomes the time left until it, and no header
  // gives a null delay.
  var delay=response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date-DateTimeOffset.UtcNow;AgentEvent code=AgentEvent.EnrollmentRejected;
  // Bodies over 4096 bytes aren't parsed; a known error.code maps to its event, anything else
  // stays EnrollmentRejected, and JSON or size errors are swallowed so the status still surfaces.
  try{var bytes=await ReadBoundedAsync(response,token);if(bytes.Length<=4096){using var doc=JsonDocument.Parse(bytes);if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.Object&&error.TryGetProperty("code",out var errorCode)&&errorCode.ValueKind==JsonValueKind.String)code=errorCode.GetString() switch{"enrollment_body_missing"=>AgentEvent.EnrollmentBodyMissing,"enrollment_fields_invalid"=>AgentEvent.EnrollmentFieldsInvalid,"enrollment_json_invalid"=>AgentEvent.EnrollmentJsonInvalid,"enrollment_token_rejected"=>AgentEvent.EnrollmentTokenRejected,"enrollment_identity_conflict"=>AgentEvent.EnrollmentIdentityConflict,_=>AgentEvent.EnrollmentRejected};}}
  catch(Exception ex) when(ex is JsonException or InvalidDataException){}
  throw new ApiFailure((int)response.StatusCode,delay,code);
 }
 static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response,CancellationToken token)
 {
  // A declared length over 64 KiB fails before reading; the loop enforces the same cap when no
  // length is sent.
  if(response.Content.Headers.ContentLength>64*1024)throw new InvalidDataException("response_too_large");
  using var memory=new MemoryStream();await using var stream=await response.Content.ReadAsStreamAsync(token);var buffer=new byte[8192];
  // ToArray copies the result before the finally clears the read buffer and the stream's backing
  // array.
  try{while(true){var read=await stream.ReadAsync(buffer,token);if(read==0)return memory.ToArray();if(memory.Length+read>64*1024)throw new InvalidDataException("response_too_large");memory.Write(buffer,0,read);}}finally{CryptographicOperations.ZeroMemory(buffer);CryptographicOperations.ZeroMemory(memory.GetBuffer());}
 }
 public static string ThisVersion()=>"0.3.0";
 /// <summary>
 /// Takes an explicit bearer rather than a stored identity; 401, 403 and 409 become statuses, while
 /// other failures throw from Check.
 /// </summary>
 public async Task<RotationReply> RotateCredentialAsync(Guid deviceId,string bearer,string candidate,CancellationToken token)
 {
  using var request=new HttpRequestMessage(HttpMethod.Put,$"agent/devices/{deviceId}/credential");
  request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);
  request.Content=BufferedJson(new{new_credential=candidate});
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
  if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized)
   return new(RotationApiStatus.CredentialValidityUnproven);
  if(response.StatusCode==System.Net.HttpStatusCode.Forbidden)
   return new(RotationApiStatus.IdentityMismatch);
  if(response.StatusCode==System.Net.HttpStatusCode.Conflict)
   return new(RotationApiStatus.ActiveRotationConflict);
  await Check(response,token);
  var payload=await ReadBoundedAsync(response,token);
  using var document=JsonDocument.Parse(payload);
  var root=document.RootElement;
  var expected=new[]{"credential_committed","previous_credential_expires_at","rotation_id","status"};
  // A success body needs exactly these four keys and status committed; anything else is reported
  // as unknown rather than thrown.
  if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Select(p=>p.Name).OrderBy(p=>p).SequenceEqual(expected)==false||root.GetProperty("status").GetString()!="committed")
   return new(RotationApiStatus.OutcomeUnknown);
  // The expiry keeps its offset while parsing and is then converted to UTC.
  return new(RotationApiStatus.Committed,DateTimeOffset.Parse(root.GetProperty("previous_credential_expires_at").GetString()!).ToUniversalTime());
 }
}
public sealed record HeartbeatReply(bool RotationRequired,bool Blocked=false);
