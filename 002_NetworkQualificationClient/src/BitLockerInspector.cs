/*
 * Gathers a read-only picture of disk-encryption readiness and turns it into a report with an
 * assessment, findings and recommendations. Inspect queries WMI, the registry and the firmware API
 * into a BitLockerInspectionPayload, and each source that fails adds an error line. BuildReport
 * then derives the assessment and the device-encryption prerequisites from that payload.
 * CaptureAsync runs Inspect unelevated in this process. CaptureElevatedAsync starts an elevated
 * copy whose RunElevatedWorkerAsync serializes the payload to a JSON file, which the launcher
 * reads back, deletes and passes to BuildReport.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace NetworkQualification.Client;

/// <summary>
/// The report shown to the user. Pcr7Configuration and DeviceEncryptionSupport are derived in
/// BuildReport rather than read, and InspectionNotes merges the payload's error lines with any
/// caller notes.
/// </summary>
public sealed record DiskEncryptionReport(
    DateTimeOffset CollectedAt,
    string Assessment,
    string? WindowsEdition,
    string? WindowsVersion,
    string? SystemManufacturer,
    string? SystemModel,
    string? FirmwareType,
    bool? SecureBootEnabled,
    string? SystemDiskPartitionStyle,
    string? Pcr7Configuration,
    string? DeviceEncryptionSupport,
    TpmReport Tpm,
    IReadOnlyList<BitLockerVolumeReport> Volumes,
    IReadOnlyList<string> Findings,
    IReadOnlyList<string> Recommendations,
    IReadOnlyList<string> InspectionNotes);

/// <summary>
/// Raw readings passed from the elevated worker to the launcher as JSON. A null field means the
/// source was not read or could not be decided.
/// </summary>
internal sealed record BitLockerInspectionPayload(
    string? WindowsEdition,
    string? WindowsVersion,
    string? SystemManufacturer,
    string? SystemModel,
    string? FirmwareType,
    bool? SecureBootEnabled,
    string? SystemDiskPartitionStyle,
    TpmReport Tpm,
    IReadOnlyList<BitLockerVolumeReport> Volumes,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string>? DmaBlockingDevices = null,
    IReadOnlyList<string>? DmaAllowedBusOverrides = null);

/// <summary>
/// Reads the disk-encryption state without changing it. BitLocker volumes, the TPM and the DMA
/// settings need administrator rights, so the full read runs in an elevated copy of this program
/// that writes a payload for the launcher; a standard read leaves those parts unknown.
/// </summary>
public static class BitLockerInspector
{
    public const string GuidanceUrl = "https://learn.microsoft.com/en-us/windows/security/operating-system-security/data-protection/bitlocker/";

    /// <summary>
    /// CaptureAsync adds this as an inspection note, so the unelevated report explains why its
    /// volume, TPM and DMA parts are unknown.
    /// </summary>
    private const string AdministratorNote =
        "BitLocker volume, TPM and DMA status need administrator approval and were not read. Use Check encryption in Support Tools to read them.";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The worker and the launcher
    /// both use this instance, so the file round-trips between the two processes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Lookup tables indexed by the numeric codes WMI returns. Name maps an index to its entry, so
    /// the order matters, and a code past the end becomes "Unknown (n)".
    /// </summary>
    private static readonly string[] VolumeTypes = ["OperatingSystem", "FixedData", "Removable"];
    private static readonly string[] ConversionStates =
        ["FullyDecrypted", "FullyEncrypted", "EncryptionInProgress", "DecryptionInProgress", "EncryptionPaused", "DecryptionPaused"];
    private static readonly string[] ProtectionStates = ["Off", "On", "Unknown"];
    private static readonly string[] EncryptionMethods =
        ["None", "AES-128 with diffuser", "AES-256 with diffuser", "AES-128", "AES-256", "Hardware encryption", "XTS-AES-128", "XTS-AES-256"];
    private static readonly string[] KeyProtectorTypes =
    [
        "Unknown", "TPM", "External key", "Numerical password", "TPM and PIN", "TPM and startup key",
        "TPM, PIN and startup key", "Public key", "Passphrase", "TPM certificate", "Active Directory account"
    ];

    /// <summary>
    /// As CleanupLaunchCoordinator does for cleanup: this executable runs elevated through "runas"
    /// with --bitlocker-scan and a fresh path in the per-user support folder, and its payload is
    /// read back and deleted.
    /// </summary>
    public static async Task<DiskEncryptionReport> CaptureElevatedAsync(CancellationToken cancellationToken)
    {
        // Results go under the per-user local application data folder. CreateDirectory does
        // nothing if the folder already exists.
        var workingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvobex", "Support");
        Directory.CreateDirectory(workingDirectory);
        // A new GUID in each name keeps separate checks from sharing a file. The bitlocker- prefix
        // and .json suffix are the shape the worker passes to ValidateRequestPath.
        var resultPath = Path.Combine(workingDirectory, $"bitlocker-{Guid.NewGuid():N}.json");
        try
        {
            using var process = CleanupLaunchCoordinator.StartElevatedWorker("--bitlocker-scan", resultPath, "disk-encryption check");
            // Cancelling ends this wait with an OperationCanceledException, and the finally block
            // still runs.
            await process.WaitForExitAsync(cancellationToken);
            // Only the file's presence is checked, not the exit code. A worker that returned 1
            // without writing ends up here.
            if (!File.Exists(resultPath))
                throw new InvalidOperationException("The disk-encryption check ended without returning a result.");
            BitLockerInspectionPayload? payload;
            // The stream is closed at the end of this block, before BuildReport runs and before
            // the finally block deletes the file.
            await using (var stream = File.OpenRead(resultPath))
                payload = await JsonSerializer.DeserializeAsync<BitLockerInspectionPayload>(stream, JsonOptions, cancellationToken);
            return BuildReport(payload ?? throw new InvalidOperationException("The disk-encryption result was empty."),
                DateTimeOffset.UtcNow);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 from starting the elevated process is treated as the user
            // declining the prompt and becomes a readable message.
            throw new InvalidOperationException("Administrator approval was cancelled, so BitLocker status was not read.");
        }
        finally
        {
            // Runs on success, failure and cancellation. File.Delete does not throw when the file
            // was never written, and an IOException is ignored so it cannot replace the real
            // outcome.
            try { File.Delete(resultPath); } catch (IOException) { }
        }
    }

    /// <summary>What a standard user can read, without a prompt; the rest stays unknown.</summary>
    public static Task<DiskEncryptionReport> CaptureAsync(CancellationToken cancellationToken) =>
        Task.Run(() => BuildReport(Inspect(elevated: false), DateTimeOffset.UtcNow, [AdministratorNote]), cancellationToken);

    /// <summary>
    /// The elevated worker: 0 when the payload was written, 1 when the path was not the launcher's
    /// shape or the payload could not be written.
    /// </summary>
    public static async Task<int> RunElevatedWorkerAsync(string resultPath)
    {
        try
        {
            // From here on the checked path is used instead of the raw argument.
            resultPath = CleanupLaunchCoordinator.ValidateRequestPath(resultPath, "bitlocker-", ".json");
            // Inspect catches failures per source, so most inspection problems become error lines
            // in the payload rather than exit code 1.
            var payload = Inspect(elevated: true);
            // CreateNew refuses a file or link already waiting at the path.
            await using var stream = new FileStream(resultPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Written with the same options the launcher uses to read it back.
            await JsonSerializer.SerializeAsync(stream, payload, JsonOptions);
            return 0;
        }
        catch (Exception)
        {
            // The exception message is dropped. The launcher learns only whether a result file
            // appeared.
            return 1;
        }
    }

    /// <summary>
    /// Turns one payload into the report both captures show. Null stays unknown throughout: a
    /// derived value is decided only by what was read, and a known "no" outweighs an unknown.
    /// </summary>
    internal static DiskEncryptionReport BuildReport(
        BitLockerInspectionPayload payload,
        DateTimeOffset collectedAt,
        IReadOnlyList<string>? notes = null)
    {
        // The first volume typed OperatingSystem is taken as the system volume. When the elevated
        // read was skipped or failed, Volumes is empty, system is null and the switch falls to the
        // unknown arm.
        var system = payload.Volumes.FirstOrDefault(volume => volume.VolumeType == "OperatingSystem");
        // Example: FullyEncrypted with protection Off gives Protection suspended. FullyEncrypted
        // with protection Unknown or null matches no arm and gives Encryption status unknown.
        var assessment = system switch
        {
            { VolumeStatus: "FullyEncrypted", ProtectionStatus: "On" } => "Protected",
            { VolumeStatus: "FullyEncrypted", ProtectionStatus: "Off" } => "Protection suspended",
            { VolumeStatus: "EncryptionInProgress" or "EncryptionPaused" } => "Encryption in progress",
            { VolumeStatus: "FullyDecrypted" or "DecryptionInProgress" or "DecryptionPaused" } => "Not encrypted",
            _ => "Encryption status unknown"
        };
        var tpm = payload.Tpm;
        // Present false means not usable, Present true defers to Ready (which may itself be null),
        // and Present null stays unknown. For example, Present true with Ready null gives null.
        bool? tpmUsable = tpm.Present == false ? false : tpm.Present == true ? tpm.Ready : null;
        bool? uefi = payload.FirmwareType is null ? null : payload.FirmwareType == "UEFI";
        bool? gpt = payload.SystemDiskPartitionStyle is null ? null : payload.SystemDiskPartitionStyle == "GPT";
        // Null means the DMA read was skipped or failed. An empty list means no blocking bus, so
        // the DMA prerequisite is met.
        bool? dmaClear = payload.DmaBlockingDevices is null ? null : payload.DmaBlockingDevices.Count == 0;
        // PCR7 binding, which device encryption seals to, needs UEFI with Secure Boot on.
        var pcr7 = AllOf(uefi, payload.SecureBootEnabled);
        // Only known false values add a blocker, so an unknown prerequisite never adds a line
        // here.
        var blockers = new List<string>();
        if (tpmUsable == false) blockers.Add("TPM is not usable");
        if (pcr7 == false) blockers.Add("PCR7 binding is not supported");
        if (gpt == false) blockers.Add("the system disk is not GPT");
        if (dmaClear == false) blockers.Add("un-allowed DMA capable bus/device(s) detected");
        // Example: tpmUsable true, pcr7 true, gpt null and dmaClear true give null. The same
        // values with dmaClear false give false.
        var supported = AllOf(tpmUsable, pcr7, gpt, dmaClear);

        var findings = new List<string>();
        // One line per volume comes first, in the order WMI returned the volumes.
        findings.AddRange(payload.Volumes.Select(DescribeVolume));
        if (system is null) findings.Add("No BitLocker status was read for the system volume.");
        // For a present TPM, blank manufacturer parts are skipped. When both are blank, TrimEnd
        // removes the space left after "TPM", giving "TPM: ready ...".
        findings.Add(tpm.Present switch
        {
            null => "TPM status is unknown.",
            false => "No TPM was found.",
            true => $"TPM {string.Join(' ', new[] { tpm.Manufacturer, tpm.ManufacturerVersion }.Where(value => !string.IsNullOrWhiteSpace(value)))}".TrimEnd() +
                    $": ready {Format(tpm.Ready)}, enabled {Format(tpm.Enabled)}, activated {Format(tpm.Activated)}, owned {Format(tpm.Owned)}" +
                    (tpm.RestartPending == true ? "; a restart is pending to finish a TPM change." : ".")
        });
        findings.Add($"Firmware {payload.FirmwareType ?? "unknown"}, Secure Boot {Format(payload.SecureBootEnabled)}, " +
                     $"system disk partition style {payload.SystemDiskPartitionStyle ?? "unknown"}.");
        // Only a non-empty list adds a finding; a null or empty list adds nothing.
        if (payload.DmaBlockingDevices is { Count: > 0 } blocking)
            findings.Add("DMA-capable buses that are not allowed: " + string.Join(", ", blocking) + ".");
        if (payload.DmaAllowedBusOverrides is { Count: > 0 } overrides)
            findings.Add("DMA allowed-bus overrides are configured: " + string.Join(", ", overrides) + ".");

        // Most important first: SupportWindow shows only the first one.
        var recommendations = new List<string>();
        // Protected adds no assessment-specific line, so only the TPM restart and DMA override
        // lines can appear for it.
        switch (assessment)
        {
            case "Protection suspended":
                // system is non-null here, because Protection suspended is reached only through a
                // matched system volume.
                recommendations.Add($"Resume BitLocker protection on {system!.MountPoint ?? "the system drive"} in Control Panel > BitLocker Drive Encryption.");
                break;
            case "Encryption in progress":
                recommendations.Add("Keep the device on and plugged in until BitLocker finishes encrypting the system drive.");
                break;
            case "Encryption status unknown":
                recommendations.Add("Run Check encryption again and approve the administrator prompt to read BitLocker status.");
                break;
            case "Not encrypted":
                // Each prerequisite is recommended only when it is known to fail, and unknowns add
                // nothing. The general turn-on line is always added last for this case.
                if (tpmUsable == false)
                    recommendations.Add("Turn on the TPM (Intel PTT or AMD fTPM) in the firmware settings, or ask IT for a device with TPM 2.0.");
                // On legacy BIOS with an MBR disk, one combined line puts the disk conversion
                // before the firmware switch. With a GPT or unknown disk style, only the firmware
                // switch is suggested.
                if (uefi == false)
                    recommendations.Add(gpt == false
                        ? "Convert the system disk to GPT with MBR2GPT, then switch the firmware from legacy BIOS to UEFI."
                        : "Switch the firmware from legacy BIOS to UEFI.");
                else if (gpt == false)
                    recommendations.Add("Convert the system disk to GPT with MBR2GPT.");
                // Secure Boot is suggested only on known UEFI. ReadSecureBoot reports false for
                // legacy BIOS, and the firmware line already covers that case.
                if (uefi == true && payload.SecureBootEnabled == false)
                    recommendations.Add("Turn on Secure Boot in the firmware settings.");
                if (dmaClear == false)
                    recommendations.Add("Turn on Kernel DMA Protection in the firmware settings, or ask IT to review the DMA-capable buses listed.");
                recommendations.Add("Turn on device encryption or BitLocker for the system drive in Windows Settings.");
                break;
        }
        // These two lines follow the assessment lines, so they come first only when the assessment
        // added none.
        if (tpm.RestartPending == true)
            recommendations.Add("Restart Windows to finish the pending TPM change.");
        if (payload.DmaAllowedBusOverrides is { Count: > 0 })
            recommendations.Add("Ask IT to review the DMA allowed-bus overrides; the listed buses bypass DMA protection.");

        // DeviceEncryptionSupport lists the blockers when any exist, says Meets prerequisites only
        // when all four checks are known true, and is null otherwise. InspectionNotes puts payload
        // errors before caller notes.
        return new DiskEncryptionReport(
            collectedAt,
            assessment,
            payload.WindowsEdition,
            payload.WindowsVersion,
            payload.SystemManufacturer,
            payload.SystemModel,
            payload.FirmwareType,
            payload.SecureBootEnabled,
            payload.SystemDiskPartitionStyle,
            pcr7 is null ? null : pcr7.Value ? "Binding possible" : "Binding not possible",
            blockers.Count > 0 ? "Not supported: " + string.Join("; ", blockers)
                : supported == true ? "Meets prerequisites" : null,
            tpm,
            payload.Volumes,
            findings,
            recommendations,
            payload.Errors.Concat(notes ?? []).ToArray());
    }

    /// <summary>Any known false decides; otherwise any unknown leaves the answer unknown.</summary>
    private static bool? AllOf(params bool?[] values) =>
        values.Any(value => value == false) ? false : values.Any(value => value is null) ? null : true;

    /// <summary>
    /// Turns a three-state flag into yes, no or unknown for the finding text.
    /// </summary>
    private static string Format(bool? value) => value is null ? "unknown" : value.Value ? "yes" : "no";

    /// <summary>
    /// Example: C:, OperatingSystem, FullyEncrypted, 100, On, XTS-AES-128 and [TPM] read "C:
    /// (OperatingSystem): FullyEncrypted (100% encrypted), protection On, XTS-AES-128, key
    /// protectors: TPM." A None method and an empty protector list are left out.
    /// </summary>
    private static string DescribeVolume(BitLockerVolumeReport volume) =>
        $"{volume.MountPoint ?? "Volume without a drive letter"} ({volume.VolumeType ?? "type unknown"}): {volume.VolumeStatus ?? "status unknown"}" +
        (volume.EncryptionPercentage is { } percent ? $" ({percent}% encrypted)" : "") +
        $", protection {volume.ProtectionStatus ?? "unknown"}" +
        (volume.EncryptionMethod is { } method and not "None" ? $", {method}" : "") +
        (volume.KeyProtectorTypes.Count > 0 ? $", key protectors: {string.Join(", ", volume.KeyProtectorTypes)}" : "") + ".";

    /// <summary>Each source that fails adds a line to Errors instead of ending the read.</summary>
    private static BitLockerInspectionPayload Inspect(bool elevated)
    {
        // Shared with the local Read helper, so each failed source adds its line here and later
        // sources still run.
        var errors = new List<string>();
        // Catches only the listed exception types. Any other exception leaves Inspect: in the
        // worker it becomes exit code 1, and in CaptureAsync it faults the task.
        T? Read<T>(string source, Func<T> read)
        {
            try
            {
                return read();
            }
            catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException
                                                  or System.Security.SecurityException or IOException or InvalidOperationException
                                                  or PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException)
            {
                errors.Add($"{source} could not be read: {exception.Message}");
                // default is null for every T used here, so a failed source looks the same as one
                // that found nothing.
                return default;
            }
        }

        var windows = Read("Windows edition", () => FirstRow(@"root\cimv2", "SELECT Caption, Version FROM Win32_OperatingSystem"));
        var computer = Read("System model", () => FirstRow(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem"));
        // Firmware is read before Secure Boot because ReadSecureBoot uses it to answer false on
        // legacy BIOS without reading the registry.
        var firmware = Read("Firmware type", ReadFirmwareType);
        var secureBoot = Read("Secure Boot", () => ReadSecureBoot(firmware));
        // PartitionStyle 1 maps to MBR and 2 to GPT. Any other value, or no system-disk row,
        // leaves the style unknown.
        var partitionStyle = Read("System disk", () =>
            FirstRow(@"root\Microsoft\Windows\Storage", "SELECT PartitionStyle FROM MSFT_Disk WHERE IsSystem = TRUE")?["PartitionStyle"] switch
            {
                null => null,
                var style => Convert.ToInt32(style) switch { 1 => "MBR", 2 => "GPT", _ => null }
            });
        // The unelevated read skips these four sources and leaves them null, so BuildReport treats
        // them as unknown.
        var tpm = elevated ? Read("TPM", ReadTpm) : null;
        var volumes = elevated ? Read("BitLocker volumes", ReadVolumes) : null;
        var overrides = elevated ? Read("DMA allowed-bus overrides", ReadAllowedBuses) : null;
        // Blocking buses are read only when the allowed-bus list was read, because that list
        // filters them. A failed override read therefore leaves DMA status unknown.
        var blocking = elevated && overrides is not null ? Read("DMA-capable buses", () => ReadBlockingBuses(overrides)) : null;
        // A missing TPM reading becomes an all-null TpmReport, so Present is unknown rather than
        // false, which would mean no TPM.
        return new BitLockerInspectionPayload(
            windows?["Caption"] as string,
            windows?["Version"] as string,
            (computer?["Manufacturer"] as string)?.Trim(),
            (computer?["Model"] as string)?.Trim(),
            firmware,
            secureBoot,
            partitionStyle,
            tpm ?? new TpmReport(null, null, null, null, null, null, null, null),
            volumes ?? [],
            errors,
            blocking,
            overrides?.Select(bus => $"{bus.Name} ({bus.Id})").ToArray());
    }

    private static Dictionary<string, object?>? FirstRow(string scope, string query)
    {
        // Copies the first row's properties into a dictionary keyed by property name, or returns
        // null when the query yields no rows. Later rows are never read.
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var rows = searcher.Get();
        foreach (ManagementObject row in rows)
            using (row)
                return row.Properties.Cast<PropertyData>().ToDictionary(property => property.Name, property => property.Value);
        return null;
    }

    /// <summary>
    /// The native value 1 maps to legacy BIOS and 2 to UEFI. A call that returns false, or any
    /// other value, gives null.
    /// </summary>
    private static string? ReadFirmwareType() =>
        GetFirmwareType(out var type) ? type switch { 1 => "Legacy BIOS", 2 => "UEFI", _ => null } : null;

    /// <summary>Legacy BIOS has no Secure Boot; on UEFI the state key says whether it is on.</summary>
    private static bool? ReadSecureBoot(string? firmware)
    {
        if (firmware == "Legacy BIOS") return false;
        // A missing key, or a value that is not a DWORD, leaves Secure Boot unknown. 1 means on
        // and any other number means off.
        using var state = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        return state?.GetValue("UEFISecureBootEnabled") is int enabled ? enabled == 1 : null;
    }

    private static TpmReport ReadTpm()
    {
        // Only the first Win32_Tpm row is used. A query that returns no rows gives Present false.
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm");
        using var rows = searcher.Get();
        foreach (ManagementObject tpm in rows)
        {
            using (tpm)
            {
                // Each check is a WMI method whose out-parameter has the method's name, so IsReady
                // is read from IsReady. A missing or non-bool value gives null.
                bool? Ask(string method)
                {
                    using var result = tpm.InvokeMethod(method, null, null);
                    return result?[method] as bool?;
                }

                // A physical-presence request waits for the next restart to be carried out.
                using var request = tpm.InvokeMethod("GetPhysicalPresenceRequest", null, null);
                // Any nonzero request code counts as a pending restart; no result leaves it
                // unknown.
                return new TpmReport(
                    true,
                    Ask("IsReady"),
                    Ask("IsEnabled"),
                    Ask("IsActivated"),
                    Ask("IsOwned"),
                    request?["Request"] is { } pending ? Convert.ToUInt32(pending) != 0 : null,
                    tpm["ManufacturerIdTxt"] as string,
                    tpm["ManufacturerVersion"] as string);
            }
        }
        return new TpmReport(false, null, null, null, null, null, null, null);
    }

    private static IReadOnlyList<BitLockerVolumeReport> ReadVolumes()
    {
        var volumes = new List<BitLockerVolumeReport>();
        // Each encryptable volume becomes one report, with its conversion status and key
        // protectors read through per-volume method calls.
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume");
        using var rows = searcher.Get();
        foreach (ManagementObject volume in rows)
        {
            using (volume)
            {
                using var conversion = volume.InvokeMethod("GetConversionStatus", null, null);
                using var protectors = volume.InvokeMethod("GetKeyProtectors", null, null);
                var types = new List<string>();
                // A missing protector-ID list is treated as empty, so the volume reports no key
                // protectors.
                foreach (var id in protectors?["VolumeKeyProtectorID"] as string[] ?? [])
                {
                    using var input = volume.GetMethodParameters("GetKeyProtectorType");
                    input["VolumeKeyProtectorID"] = id;
                    using var type = volume.InvokeMethod("GetKeyProtectorType", input, null);
                    // Codes outside the table still appear as Unknown (n); only a null type is
                    // skipped.
                    if (Name(type?["KeyProtectorType"], KeyProtectorTypes) is { } name) types.Add(name);
                }
                // The drive letter falls back to the device id for volumes without one. The
                // conversion status prefers the method result and falls back to the class
                // property.
                volumes.Add(new BitLockerVolumeReport(
                    volume["DriveLetter"] as string ?? volume["DeviceID"] as string,
                    Name(volume["VolumeType"], VolumeTypes),
                    Name(conversion?["ConversionStatus"] ?? volume["ConversionStatus"], ConversionStates),
                    Name(volume["ProtectionStatus"], ProtectionStates),
                    conversion?["EncryptionPercentage"] is { } percent ? Convert.ToInt32(percent) : null,
                    Name(volume["EncryptionMethod"], EncryptionMethods),
                    types));
            }
        }
        return volumes;
    }

    /// <summary>Buses an administrator allowed to bypass the DMA check: the value name and its PnP id.</summary>
    private static IReadOnlyList<(string Name, string Id)> ReadAllowedBuses()
    {
        // A missing key yields an empty list. A value that is not a string gets an empty id, which
        // ReadBlockingBuses never matches.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DmaSecurity\AllowedBuses");
        return key?.GetValueNames()
            .Select(name => (name, key.GetValue(name) as string ?? ""))
            .ToArray() ?? [];
    }

    /// <summary>
    /// With Kernel DMA Protection available no bus blocks device encryption; otherwise each PCI
    /// bridge or root port that is not on the allowed list does.
    /// </summary>
    private static IReadOnlyList<string> ReadBlockingBuses(IReadOnlyList<(string Name, string Id)> allowed)
    {
        var guard = FirstRow(@"root\Microsoft\Windows\DeviceGuard", "SELECT AvailableSecurityProperties FROM Win32_DeviceGuard");
        // A property list that contains 3 is taken as Kernel DMA Protection being available. The
        // empty list returned then makes dmaClear true.
        if (guard?["AvailableSecurityProperties"] is Array properties && properties.Cast<object>().Any(value => Convert.ToInt32(value) == 3))
            return [];

        var blocking = new List<string>();
        // The four backslashes become two in the C# string and one in WQL, so device ids starting
        // with PCI\ match.
        using var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\%'");
        using var rows = searcher.Get();
        foreach (ManagementObject device in rows)
        {
            using (device)
            {
                var name = device["Name"] as string ?? "";
                var id = device["DeviceID"] as string ?? "";
                // Only devices whose name mentions Bridge or Root Port are considered.
                if (!(name.Contains("Bridge", StringComparison.OrdinalIgnoreCase) || name.Contains("Root Port", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A device counts as allowed when its id starts with any non-empty allowed id,
                // ignoring case. Empty ids never match.
                if (!allowed.Any(bus => bus.Id.Length > 0 && id.StartsWith(bus.Id, StringComparison.OrdinalIgnoreCase)))
                    blocking.Add(name);
            }
        }
        // Several devices can share a name, so duplicates are collapsed ignoring case.
        return blocking.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Example: 2 with ConversionStates gives EncryptionInProgress, 9 gives Unknown (9), and null
    /// gives null.
    /// </summary>
    private static string? Name(object? value, string[] names) =>
        value is null ? null : Convert.ToInt32(value) is var index && index >= 0 && index < names.Length ? names[index] : $"Unknown ({value})";

    /// <summary>
    /// The Windows API call that reports the firmware type. Its bool result says whether the call
    /// succeeded.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out int firmwareType);
}
