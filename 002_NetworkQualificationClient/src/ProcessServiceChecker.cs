/*
 * Takes one snapshot each of the running processes and the installed Windows services, then
 * answers each server-supplied check definition against those snapshots, returning one result per
 * definition in input order. Process checks compare file names without extension, and service
 * checks compare service or display names, both ignoring case. Entries that exit or cannot be read
 * while a snapshot is built are left out, and the rest of the check carries on.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public static class ProcessServiceChecker
{
    /// <summary>
    /// Both snapshots are read before any definition is evaluated, so every check in one call sees
    /// the same system state. Kind is matched case-sensitively, and any other value yields a
    /// not-found "Unsupported" result instead of throwing.
    /// </summary>
    public static IReadOnlyList<SupportCheckResult> Check(IReadOnlyList<SupportCheckDefinition> definitions)
    {
        var processes = ReadProcesses();
        var services = ReadServices();
        return definitions.Select(definition => definition.Kind switch
        {
            "process" => CheckProcess(definition, processes),
            "service" => CheckService(definition, services),
            _ => new(definition.Id, definition.Kind, definition.Target, false, "Unsupported", null, "The server supplied an unsupported check type.")
        }).ToArray();
    }

    private static SupportCheckResult CheckProcess(SupportCheckDefinition definition, IReadOnlyList<ProcessSnapshot> processes)
    {
        // ProcessName carries no extension, so a target such as "C:\Tools\agent.exe" becomes
        // "agent" before comparing, while a bare "agent" passes through unchanged.
        var target = Path.GetFileNameWithoutExtension(definition.Target);
        var matches = processes.Where(process => string.Equals(process.Name, target, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The found name is rebuilt by appending ".exe" to the first match, and the detail lists
        // every matching PID, e.g. two instances give "2 matching process instance(s); PID(s):
        // 412, 988."
        return new(
            definition.Id,
            definition.Kind,
            definition.Target,
            matches.Length > 0,
            matches.Length > 0 ? "Running" : "Not running",
            matches.FirstOrDefault()?.Name is { } name ? name + ".exe" : null,
            matches.Length == 0
                ? "No matching process is currently running."
                : $"{matches.Length} matching process instance(s); PID(s): {string.Join(", ", matches.Select(item => item.Id))}.");
    }

    private static SupportCheckResult CheckService(SupportCheckDefinition definition, IReadOnlyList<ServiceSnapshot> services)
    {
        // The first service in enumeration order whose internal name or display name equals the
        // target wins.
        var service = services.FirstOrDefault(service =>
            string.Equals(service.Name, definition.Target, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(service.DisplayName, definition.Target, StringComparison.OrdinalIgnoreCase));
        // Any installed match counts as found, even a stopped one, because the state goes into the
        // status text. The display name is added to the detail only when it differs from the
        // internal name.
        return service is null
            ? new(definition.Id, definition.Kind, definition.Target, false, "Missing", null, "No installed Windows service matched the service or display name.")
            : new(
                definition.Id,
                definition.Kind,
                definition.Target,
                true,
                service.Status,
                service.Name,
                string.Equals(service.Name, service.DisplayName, StringComparison.OrdinalIgnoreCase)
                    ? "Service status: " + service.Status + "."
                    : $"Display name: {service.DisplayName}. Service status: {service.Status}.");
    }

    private static IReadOnlyList<ProcessSnapshot> ReadProcesses()
    {
        var result = new List<ProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            // Each Process holds an OS handle, and disposing it here releases that handle whether
            // or not reading succeeds.
            using (process)
            {
                try
                {
                    result.Add(new(process.Id, process.ProcessName));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // A process may exit or refuse inspection while the snapshot is read.
                }
            }
        }
        return result;
    }

    private static IReadOnlyList<ServiceSnapshot> ReadServices()
    {
        var result = new List<ServiceSnapshot>();
        foreach (var service in ServiceController.GetServices())
        {
            using (service)
            {
                try
                {
                    // Status is queried live, so it can throw for a service that has just been
                    // removed. It is kept as the enum name, e.g. "Running".
                    result.Add(new(service.ServiceName, service.DisplayName, service.Status.ToString()));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // A service can be removed while the snapshot is being read.
                }
            }
        }
        return result;
    }

    /// <summary>
    /// These records hold only plain values, so they stay usable after their Process or
    /// ServiceController objects are disposed.
    /// </summary>
    private sealed record ProcessSnapshot(int Id, string Name);
    private sealed record ServiceSnapshot(string Name, string DisplayName, string Status);
}
