// Stand-in for the IxvaNo management server: dotnet run --project stubs/ManagementServer -- --urls http://127.0.0.1:PORT [settings]
// Settings: --token TOKEN (repeatable), --approve-all, --legacy. While it runs, operator actions are read from standard input:
// approve AGENT_ID | reject AGENT_ID | rotate DEVICE_ID | block DEVICE_ID | unblock DEVICE_ID | revoke DEVICE_ID | credential DEVICE_ID VALUE | list
using IxvaNo.Rmm.Stubs;

var server = new ManagementServer(Console.Out);
var url = "http://127.0.0.1:18443";
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--urls": url = args[++index]; break;
        case "--token": server.AddToken(args[++index]); break;
        case "--approve-all": server.ApproveAll = true; break;
        case "--legacy": server.Legacy = true; break;
        default: Console.Error.WriteLine($"unknown setting {args[index]}"); return 2;
    }
}
await server.StartAsync(url);
Console.WriteLine($"listening on {server.BaseAddress}");
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words)
        {
            case ["approve", var id]: server.Approve(Guid.Parse(id)); break;
            case ["reject", var id]: server.Reject(Guid.Parse(id)); break;
            case ["rotate", var id]: server.RequireRotation(Guid.Parse(id)); break;
            case ["block", var id]: server.Block(Guid.Parse(id)); break;
            case ["unblock", var id]: server.Block(Guid.Parse(id), false); break;
            case ["revoke", var id]: server.Revoke(Guid.Parse(id)); break;
            case ["credential", var id, var value]: server.SetCredential(Guid.Parse(id), value); break;
            case ["list"]:
                foreach (var request in server.PendingRequests) Console.WriteLine($"pending agent {request.AgentId} {request.State}");
                foreach (var device in server.Devices) Console.WriteLine($"device {device.DeviceId} agent {device.AgentId} blocked={device.Blocked}");
                break;
            default: Console.WriteLine("unknown command"); break;
        }
    }
    catch (Exception exception) when (exception is FormatException or KeyNotFoundException)
    {
        Console.WriteLine("unknown id");
    }
}
await Task.Delay(Timeout.Infinite);
return 0;
