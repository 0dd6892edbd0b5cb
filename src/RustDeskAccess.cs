using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace IxvaNo.Rmm.Agent;

// Drives the installed RustDesk through its own command line and its Windows service "RustDesk".
public static class RustDeskAccess
{
    const string ServiceName = "RustDesk";
    const string MaterialFile = "remote-access.bin";
    const string PasswordAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    const int PasswordLength = 20;
    const long MaxPayloadBytes = 256L * 1024 * 1024;

    static string Marker => Path.Combine(AppContext.BaseDirectory, "rustdesk-managed.marker");

    [DllImport("kernel32.dll")]
    static extern uint WTSGetActiveConsoleSessionId();

    public static string? InstalledExecutable()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
        return File.Exists(path) ? path : null;
    }

    public static bool ServiceExists() => ServiceSetup.Exists(ServiceName);

    public static uint ConsoleSession() => OperatingSystem.IsWindows() ? WTSGetActiveConsoleSessionId() : uint.MaxValue;

    public static bool RepairServiceConfiguration(CancellationToken token = default)
    {
        if (InstalledExecutable() is null || !ServiceExists()) return false;
        using var service = new ServiceController(ServiceName);
        var changed = false;
        if (service.StartType != ServiceStartMode.Automatic)
        {
            ServiceSetup.Sc("config", ServiceName, "start=", "auto");
            changed = true;
        }
        if (service.Status != ServiceControllerStatus.Running)
        {
            if (service.Status == ServiceControllerStatus.Stopped) service.Start();
            WaitUntil(() => Refreshed(service).Status == ServiceControllerStatus.Running, "rustdesk_service_failed", token);
            changed = true;
        }
        return changed;
    }

    public static bool BindToConsoleSession(CancellationToken token = default)
    {
        var session = ConsoleSession();
        if (session == uint.MaxValue || InstalledExecutable() is null || !ServiceExists()) return false;
        var processes = Process.GetProcessesByName("rustdesk");
        try
        {
            if (processes.Any(p => (uint)p.SessionId == session)) return false;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Running) service.Stop();
        WaitUntil(() => Refreshed(service).Status == ServiceControllerStatus.Stopped, "rustdesk_service_failed", token);
        service.Start();
        WaitUntil(() => Refreshed(service).Status == ServiceControllerStatus.Running, "rustdesk_service_failed", token);
        return true;
    }

    public static async Task<string?> ReadId()
    {
        var executable = InstalledExecutable();
        if (executable is null) return null;
        var id = (await Run(executable, "rustdesk_id_failed", true, "--get-id")).Trim();
        return id.Length == 0 ? null : id;
    }

    public static async Task Configure(string password)
    {
        if (password.Length != PasswordLength || password.Any(c => !PasswordAlphabet.Contains(c)))
            throw new InvalidDataException("rustdesk_password_invalid");
        var executable = InstalledExecutable() ?? throw new IOException("rustdesk_password_failed");
        await Run(executable, "rustdesk_password_failed", false, "--password", password);
    }

    public static async Task Install(string installer, ProtectedState state)
    {
        var payload = new FileInfo(Path.GetFullPath(installer));
        if (!payload.Exists || payload.Length > MaxPayloadBytes || !payload.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("rustdesk_payload_rejected");
        using (var stream = payload.OpenRead())
            if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') throw new InvalidDataException("rustdesk_payload_rejected");
        await Run(payload.FullName, "rustdesk_install_failed", false, "--silent-install");
        WaitUntil(() => InstalledExecutable() is not null && ServiceExists(), "rustdesk_service_failed");
        File.WriteAllText(Marker, string.Empty);
        var material = state.Read<RemoteMaterial>(MaterialFile);
        if (material is not null) state.Write(MaterialFile, material with { Applied = false });
    }

    public static async Task Remove(ProtectedState state)
    {
        var executable = InstalledExecutable();
        if (executable is not null)
        {
            if (!File.Exists(Marker)) throw new InvalidOperationException("rustdesk_removal_requires_review");
            await Run(executable, "rustdesk_uninstall_failed", false, "--uninstall");
            WaitUntil(() => InstalledExecutable() is null && !ServiceExists(), "rustdesk_uninstall_not_confirmed");
        }
        File.Delete(Marker);
        state.Delete(MaterialFile);
    }

    // Each step is saved before the next, so a crash repeats only the step it interrupted.
    public static async Task Sync(HttpClient http, AgentIdentity identity, ProtectedState state, CancellationToken stop)
    {
        var material = state.Read<RemoteMaterial>(MaterialFile);
        if (material is null)
        {
            material = new RemoteMaterial(Guid.NewGuid(), RandomNumberGenerator.GetString(PasswordAlphabet, PasswordLength), false);
            state.Write(MaterialFile, material);
        }
        if (!material.Applied)
        {
            await Configure(material.Password);
            material = material with { Applied = true };
            state.Write(MaterialFile, material);
        }
        if (material.Uploaded) return;
        using var request = new HttpRequestMessage(HttpMethod.Put, $"agent/devices/{identity.DeviceId}/remote-access")
        {
            Content = ApiClient.BufferedJson(new { generation = material.Generation, rustdesk_id = await ReadId(), password = material.Password })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", identity.Credential);
        using var response = await http.SendAsync(request, stop);
        await ApiClient.Check(response, stop);
        state.Write(MaterialFile, material with { Uploaded = true });
    }

    static ServiceController Refreshed(ServiceController service)
    {
        service.Refresh();
        return service;
    }

    static void WaitUntil(Func<bool> done, string error, CancellationToken token = default)
    {
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(1000))
        {
            token.ThrowIfCancellationRequested();
            if (watch.Elapsed > TimeSpan.FromMinutes(2)) throw new System.TimeoutException(error);
        }
    }

    // Runs a program with a bounded wait and bounded output; every failure is an IOException with the caller's code.
    static async Task<string> Run(string program, string error, bool capture, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = capture };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(info) ?? throw new IOException(error);
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var output = capture ? PowerShellCollectorRunner.ReadBounded(process.StandardOutput, deadline.Token) : Task.FromResult(string.Empty);
            await PowerShellCollectorRunner.WaitForOutputAndExit(process, output, Task.CompletedTask, deadline.Token);
            if (process.ExitCode != 0) throw new IOException(error);
            return await output;
        }
        catch (Exception exception) when (exception is Win32Exception or OperationCanceledException or InvalidDataException)
        {
            throw new IOException(error, exception);
        }
    }
}

public sealed record RemoteMaterial(Guid Generation, string Password, bool Uploaded, bool Applied = false)
{
    public override string ToString() => "RemoteMaterial { protected }";
}
