/*
 * Runs the agent either as a single administrative command or as a hosted Windows service.
 * Non-Windows systems exit 2. Stop and remove run before anything else. Protected state and the
 * local log are opened for both modes. Any other argument form also registers the event source and
 * needs an Administrator or SYSTEM token, then runs one command against that state and exits 0, or
 * 2 for an unknown shape. With no arguments, the same state and log objects are registered as
 * singletons for the hosted worker. Any exception becomes an event-log code and exit 1.
 */
using System.Security.Principal;
using System.Text.Json;
using IxvaNo.Rmm.Agent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("windows_required"); return 2; }
try {
    // The pattern matches only a single argument, so these two commands skip the event source, the
    // state setup and the privilege check.
    if (args is [{ } command and ("--stop-service" or "--remove-service")]) {
        if (command == "--stop-service") ServiceSetup.Stop(); else ServiceSetup.Remove();
        return 0;
    }
    // No SCM event-source authority exists outside a recognized command context.
    if (args.Length > 0) SafeEventLog.EnsureSource();
    var root = ProtectedState.DefaultRoot;
    var state = new ProtectedState(root, new DpapiProtector(), true);
    var localLog = new LocalLog(state);
    if (args.Length > 0) {
        var token = WindowsIdentity.GetCurrent();
        var admin = new WindowsPrincipal(token).IsInRole(WindowsBuiltInRole.Administrator);
        var system = token.IsSystem;
        // Callers without elevation get exit code 5 before any command touches state.
        if (!admin && !system) return 5;
        // List patterns match exact argument counts, so an extra or missing value falls through to
        // the default and returns 2.
        switch (args) {
            case ["--stop-service"]: ServiceSetup.Stop(); break;
            case ["--remove-service"]: ServiceSetup.Remove(); break;
            case ["--install-service"]: ServiceSetup.Install(state); break;
            case ["--install-service", var enrollment]: EnrollmentHandoff.InstallWithEnrollment(state, enrollment, localLog); break;
            case ["--operator-metadata", var metadata]: OperatorMetadata.Stage(state, metadata); break;
            case ["--rustdesk-remove"]: await RustDeskAccess.Remove(state); break;
            case ["--rustdesk-setup", var installer]: await RustDeskAccess.Install(installer, state); break;
            case ["--rustdesk-repair"]: {
                var serviceChanged = RustDeskAccess.RepairServiceConfiguration();
                var sessionChanged = RustDeskAccess.BindToConsoleSession();
                // Both repair steps run before the OR is evaluated, so neither is skipped when the
                // other reports a change.
                Console.WriteLine(serviceChanged || sessionChanged ? "repaired" : "ok");
                break;
            }
            case ["--remote-status"]: {
                var remote = state.Read<RemoteMaterial>("remote-access.bin");
                Console.WriteLine(remote is null
                    ? "remote-access: none generated yet"
                    : $"remote-access: generation={remote.Generation} applied={remote.Applied} reported={remote.Uploaded}");
                break;
            }
            case ["--rustdesk-password"]: {
                // Missing material throws a message from the reportable list, so it is printed and
                // logged with a stable code.
                var remote = state.Read<RemoteMaterial>("remote-access.bin") ?? throw new IOException("rustdesk_password_unavailable");
                await RustDeskAccess.Configure(remote.Password);
                // Applied is set only after Configure returns, so a failed configuration leaves
                // the stored record marked unapplied.
                state.Write("remote-access.bin", remote with { Applied = true });
                Console.WriteLine("applied");
                break;
            }
            case ["--universal-install", var metadataPath]: {
                // The file must be a JSON object with string values; a literal null deserializes
                // to null and is reported as metadata_invalid.
                var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(metadataPath)) ?? throw new InvalidDataException("metadata_invalid");
                PendingEnrollment.Stage(state, OperatorMetadata.Validate(fields));
                Declaration.Stage(state, fields);
                // An existing worker credential and identity are deleted together and the discard
                // is logged, before installing with the newly staged metadata.
                if (File.Exists(state.PathFor("worker-authentication.bin"))) {
                    state.Delete("worker-authentication.bin");
                    state.Delete("identity.bin");
                    localLog.Write(AgentEvent.IdentityDiscarded);
                }
                ServiceSetup.Install(state);
                break;
            }
            case ["--rustdesk-id"]: { var value = await RustDeskAccess.ReadId(); Console.WriteLine(value ?? string.Empty); break; }
            case ["--purge-state"]:
                // The service must be stopped before any state file is deleted.
                ServiceSetup.RequireStopped();
                foreach (var file in Directory.EnumerateFiles(state.Root).Select(Path.GetFileName)) {
                    // Only these names and prefixes are removed; for example, inventory-3.bin and
                    // agent.jsonl match, while worker-authentication.bin is not matched and is
                    // kept.
                    if (file is "operator-metadata.bin" or "declaration.bin" or "pending.bin"
                        or "remote-access.bin" or "identity.bin" or "bootstrap.bin"
                        or "enrollment-input.bin" or "agent-log.lock"
                        or "startup-request.bin" or "startup-result.bin"
                        || (file!.StartsWith("legacy-bootstrap-") && file.EndsWith(".bin"))
                        || (file.StartsWith("legacy-enrollment-input-") && file.EndsWith(".bin"))
                        || (file.StartsWith("inventory-") && file.EndsWith(".bin"))
                        || (file.StartsWith("agent") && file.EndsWith(".jsonl"))
                        || file.EndsWith(".tmp"))
                        state.Delete(file!);
                }
                break;
            default: return 2;
        }
        return 0;
    }
    // Passing no args keeps command-line values out of configuration, and the content root makes
    // settings load from the executable's directory.
    var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings {
        Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory
    });
    builder.Logging.ClearProviders();
    // A missing section falls back to defaults; a failed Validate throws invalid_configuration,
    // which is not reportable and is logged by HResult.
    var options = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new();
    options.Validate();
    builder.Services.AddWindowsService(o => o.ServiceName = "IxvaNoRmmAgent");
    builder.Services.AddSingleton(options);
    builder.Services.AddSingleton(state);
    builder.Services.AddSingleton(localLog);
    builder.Services.AddSingleton<CredentialStore>();
    builder.Services.AddSingleton<InventoryQueue>();
    builder.Services.AddSingleton<ICollectorRunner, PowerShellCollectorRunner>();
    builder.Services.AddSingleton<InventoryCollector>();
    // The factory defers creating the HTTP client until the first resolution.
    builder.Services.AddSingleton(_ => new ApiClient(ApiClient.CreateHttpClient()));
    builder.Services.AddHostedService<AgentWorker>();
    await builder.Build().RunAsync();
    return 0;
} catch (Exception ex) {
    // Each message's position fixes its event code as index plus one, so metadata_invalid at index
    // 12 logs 13; reordering changes existing codes.
    string[] reportable = ["rustdesk_payload_rejected", "rustdesk_peer_unknown", "rustdesk_peer_rejected",
        "rustdesk_install_failed", "rustdesk_service_failed", "rustdesk_options_invalid", "rustdesk_options_failed", "rustdesk_password_failed",
        "rustdesk_removal_requires_review",
        "rustdesk_uninstall_failed", "rustdesk_uninstall_not_confirmed", "rustdesk_password_invalid", "metadata_invalid", "rustdesk_password_unavailable"];
    // Only listed messages are echoed verbatim; other exception text stays off the console.
    if (reportable.Contains(ex.Message)) Console.Error.WriteLine(ex.Message);
    var stable = Array.IndexOf(reportable, ex.Message);
    SafeEventLog.Write(AgentEvent.StartupOrHandoffFailed, stable >= 0 ? stable + 1 : ex.HResult);
    // This generic line is printed for every failure, listed or not.
    Console.Error.WriteLine("startup_or_installation_failed; see Application/IxvaNoRmmAgent and ProgramData/IxvaNo/RmmAgent/agent.jsonl");
    return 1;
}
