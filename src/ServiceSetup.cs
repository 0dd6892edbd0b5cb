using System.Diagnostics;
using System.ServiceProcess;

namespace IxvaNo.Rmm.Agent;

public static class ServiceSetup
{
    public const string ServiceName = "IxvaNoRmmAgent";

    public static void Install(ProtectedState state, Guid? expectedAgentId = null)
    {
        var binary = Environment.ProcessPath ?? throw new InvalidOperationException("service_binary_unknown");
        Sc(Exists() ? "config" : "create", ServiceName, "binPath=", $"\"{binary}\"", "start=", "auto", "obj=", "LocalSystem");
        Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000/restart/60000");
        var request = new StartupRequest(Guid.NewGuid(), expectedAgentId);
        state.Delete(EnrollmentHandoff.ResultFile);
        state.Write(EnrollmentHandoff.RequestFile, request);
        try
        {
            Stop();
            using (var service = new ServiceController(ServiceName)) service.Start();
            StartupResult? result;
            for (var watch = Stopwatch.StartNew(); (result = state.Read<StartupResult>(EnrollmentHandoff.ResultFile)) is null || result.Nonce != request.Nonce; Thread.Sleep(500))
            {
                if (watch.Elapsed > TimeSpan.FromMinutes(2)) throw new System.TimeoutException("service_startup_timeout");
            }
            if (!EnrollmentHandoff.Matches(request, result)) throw new InvalidOperationException("service_startup_failed");
        }
        finally
        {
            state.Delete(EnrollmentHandoff.RequestFile);
            state.Delete(EnrollmentHandoff.ResultFile);
        }
    }

    public static void Stop()
    {
        if (!Exists()) return;
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
    }

    public static void Remove()
    {
        Stop();
        if (Exists()) Sc("delete", ServiceName);
    }

    public static void RequireStopped()
    {
        if (!Exists()) return;
        using var service = new ServiceController(ServiceName);
        if (service.Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("service_running");
    }

    internal static bool Exists(string name = ServiceName)
    {
        var services = ServiceController.GetServices();
        try { return services.Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        finally { foreach (var service in services) service.Dispose(); }
    }

    // sc.exe does what ServiceController cannot: create, configure, set failure actions, delete.
    internal static void Sc(params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("service_control_failed");
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            process.Kill();
            throw new System.TimeoutException("service_control_timeout");
        }
        output.Wait();
        if (process.ExitCode != 0) throw new InvalidOperationException("service_control_failed");
    }
}
