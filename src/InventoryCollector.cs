/*
 * Builds an inventory snapshot by running a bundled PowerShell script once per named section and
 * merging each section's "data" object into a fixed skeleton. PowerShellCollectorRunner starts
 * Windows PowerShell from the system folder, reads stdout and stderr concurrently with a size cap
 * under a 20-second deadline, and parses stdout as a JSON object. InventoryCollector merges each
 * result into a copy, validates it with PrivacyContract and keeps the copy only if it passes,
 * recording a status per section. The finished snapshot gets hostname, timestamp, agent version
 * and statuses, is validated once more, and its rustdesk part is cached in LastRustDesk.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxvaNo.Rmm.Agent;

public sealed class PowerShellCollectorRunner : ICollectorRunner
{
    public async Task<JsonObject> RunAsync(string section,CancellationToken token)
    {
        // Only names listed in InventoryCollector.Sections reach the script's -Section argument.
        if(!InventoryCollector.Sections.Contains(section))
            throw new InvalidDataException("unknown_collector");
        var script=Path.Combine(AppContext.BaseDirectory,"Collectors.ps1");

        // Uses an absolute path under the system folder instead of resolving powershell.exe
        // through PATH.
        var shell=Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System),
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");

        var info=new ProcessStartInfo(shell)
        {
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true,
            StandardOutputEncoding=Encoding.UTF8,
            StandardErrorEncoding=Encoding.UTF8
        };
        // ArgumentList passes each item as a separate argument; Bypass affects only this
        // PowerShell process.
        foreach(var arg in new[] {
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-ExecutionPolicy",
            "Bypass",
            "-File",
            script,
            "-Section",
            section
        })
            info.ArgumentList.Add(arg);

        using var process=Process.Start(info)
        ?? throw new IOException("collector_start_failed");

        try
        {
            // The linked source cancels on either the caller's token or 20 seconds, whichever
            // comes first.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            // Both reads start before waiting, so neither redirected pipe can fill up and stall
            // the script.
            var output=ReadBounded(process.StandardOutput,deadline.Token);
            var error=ReadBounded(process.StandardError,deadline.Token);
            await WaitForOutputAndExit(process,output,error,deadline.Token);
            if(process.ExitCode!=0)
                throw new IOException("collector_failed");
            // Round-trips through JsonDocument to get a mutable JsonNode; a literal null root
            // throws InvalidDataException, while a non-object root throws from AsObject.
            using var payload=JsonDocument.Parse(await output);
            return JsonNode.Parse(payload.RootElement.GetRawText())?.AsObject()
                   ?? throw new InvalidDataException("collector_invalid");
        }
        finally
        {
            // Kills the whole process tree on any exit path; InvalidOperationException from an
            // already-gone process is ignored.
            try
            {
                if(!process.HasExited)
                    process.Kill(true);
            }
            catch(InvalidOperationException)
            {
            }
        }
    }

    public static async Task WaitForOutputAndExit(Process process,
        Task output,
        Task error,
        CancellationToken token)
    {
        try
        {
            // WaitAsync stops the wait at the deadline even if a read task does not observe
            // cancellation itself.
            await Task.WhenAll(output,error,process.WaitForExitAsync(token)).WaitAsync(token);
        }
        finally
        {
            try
            {
                if(!process.HasExited)
                    process.Kill(true);
            }
            catch(InvalidOperationException)
            {
            }
        }
    }
    internal static async Task<string> ReadBounded(StreamReader stream,CancellationToken token)
    {
        var builder=new StringBuilder();var buffer=new char[4096];int read;
        while((read=await stream.ReadAsync(buffer.AsMemory(),token))>0)
        {
            // The check counts characters accumulated so far, before appending; output exactly at
            // the limit still passes.
            if(builder.Length+read>PrivacyContract.MaxPayloadBytes)
            throw new InvalidDataException("collector_output_too_large");
            builder.Append(buffer,0,read);
        }
        return builder.ToString();
    }
}

public sealed class InventoryCollector
{
    /// <summary>
    /// Sections run in this order, which is also the order of the reported statuses.
    /// </summary>
    public static readonly string[] Sections={"System","Compute","Display","Storage","Security","Network","Users","Software","Services","Printers","RustDesk"};
    private ICollectorRunner runner;
    public InventoryCollector(ICollectorRunner runner)
    {
        // Until a collection succeeds, LastRustDesk holds a placeholder with null ids and reason
        // "unknown".
        this.runner=runner;LastRustDesk=JsonSerializer.SerializeToElement(new {anydesk_id_start=(string?)null,installed_version=(string?)null,reason="unknown"});
    }
    public JsonElement LastRustDesk{get;private set;}
    public async Task<JsonElement> CollectAsync(CancellationToken token)
    {
        // The skeleton keeps every top-level key present even when all sections fail.
        var result=JsonNode.Parse("""{"schema_version":1,"device":{},"firmware":{},"cpu":[],"memory":{"modules":[]},"gpu":[],"monitors":[],"disks":[],"volumes":[],"os":{},"security":{"tpm":{},"bitlocker":[],"defender":{},"firewall":{},"windows_update":{}},"network":{"adapters":[]},"users":{"local":[],"active_session":null},"software":[],"services":[],"printers":[],"rustdesk":{},"agent":{}}""")!.AsObject();
        var statuses=new JsonArray();
        foreach(var section in Sections)
        {
            string status;
            try
            {
                var document=await runner.RunAsync(section,token);
                // A "partial" value of true gives "partial"; a missing or false value gives "ok".
                status=document["partial"]?.GetValue<bool>()==true ? "partial":"ok";
                // Merging into a clone means a section that throws or fails validation leaves the
                // earlier result untouched; each top-level key in data replaces the existing one
                // wholesale.
                var candidate=result.DeepClone().AsObject();
                foreach(var kv in document["data"]!.AsObject())candidate[kv.Key]=kv.Value?.DeepClone();
                candidate["captured_at"]=DateTimeOffset.UtcNow.ToString("O");
                PrivacyContract.Validate(JsonSerializer.SerializeToElement(candidate));
                result=candidate;
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
            catch{ status="unavailable"; }
            // Maps status to an error code: ok to null, partial to a value-unavailable code,
            // anything else to the timeout-or-rejected code.
            statuses.Add(new JsonObject{["name"]=section,["status"]=status,["error_code"]=status=="ok"?null:status=="partial"?"provider_value_unavailable":"provider_unavailable_timeout_or_contract_rejected"});
        }
        // Set after all sections, so these values override whatever a section supplied.
        result["device"]!["hostname"]=Environment.MachineName;result["captured_at"]=DateTimeOffset.UtcNow.ToString("O");
        result["agent"]=new JsonObject{["version"]=ApiClient.ThisVersion(),["collectors"]=statuses};
        var snapshot=JsonSerializer.SerializeToElement(result);PrivacyContract.Validate(snapshot);
        // Cached only after the final validation passes; Clone keeps the value usable
        // independently of the snapshot's document.
        LastRustDesk=snapshot.GetProperty("rustdesk").Clone();
        return snapshot;
    }
}
