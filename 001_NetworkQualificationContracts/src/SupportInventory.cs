/*
 * Immutable records holding a timestamped snapshot of installed applications, local accounts,
 * services and drivers, processes, scheduled tasks, folders and registry keys. Records compare by
 * value, but the list members compare by reference unless their type overrides equality.
 */
namespace NetworkQualification.Contracts;

/// <summary>
/// Both uninstall command strings are kept side by side, and RegistryView sits next to RegistryPath
/// to say which registry view the entry was read from.
/// </summary>
public sealed record SupportInstalledApplication(
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string ProductCode,
    string QuietUninstallString,
    string UninstallString,
    string RegistryPath,
    string RegistryView);

public sealed record SupportLocalAccount(
    string Name,
    string Sid,
    string ProfilePath,
    bool Loaded);

public sealed record SupportServiceItem(
    string Name,
    string DisplayName,
    string ImagePath,
    int Type);

public sealed record SupportProcessItem(
    int Id,
    string Name);

public sealed record SupportInventory(
    DateTimeOffset CollectedAt,
    IReadOnlyList<SupportInstalledApplication> Applications,
    IReadOnlyList<SupportLocalAccount> LocalAccounts,
    IReadOnlyList<SupportServiceItem> ServicesAndDrivers,
    IReadOnlyList<SupportProcessItem> Processes,
    IReadOnlyList<string> ScheduledTasks,
    IReadOnlyList<string> Folders,
    IReadOnlyList<string> RegistryKeys);
