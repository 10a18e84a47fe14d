using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>NotInstalled is the state with no ScreenAgent on the machine at all.</summary>
public enum ScreenAgentProfileKind { NotInstalled, Nations, Nrtc, Unknown }

/// <summary>
/// InstalledVersion is null for NotInstalled, and also when the uninstall entry has no
/// DisplayVersion string.
/// </summary>
public sealed record ScreenAgentState(ScreenAgentProfileKind Profile, string? InstalledVersion);

/// <summary>
/// Tells whether ScreenAgent is installed and which approved profile its configuration holds,
/// judged only from what the server's manifest carries.
/// </summary>
public static partial class ScreenAgentScanner
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    internal const string FrameworkName = ".NET Framework 4+";

    /// <summary>The two config files; SupportBundleCollector collects them too.</summary>
    internal const string IniPath = @"C:\NICE-InContact\ScreenAgent\configFile.ini";
    internal static string JsonPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenAgent", "config.json");

    public static ScreenAgentState Scan(ScreenAgentInstallManifest manifest)
    {
        // The manifest's own product code is the first candidate, so its version wins when it is
        // installed. An empty list yields a default tuple whose ProductCode is null.
        var installed = InstalledProducts(manifest).FirstOrDefault();
        if (installed.ProductCode is null) return new ScreenAgentState(ScreenAgentProfileKind.NotInstalled, null);
        // Either config file may be missing or unreadable and is then passed as null.
        return new ScreenAgentState(JudgeProfile(manifest, ReadConfig(IniPath), ReadConfig(JsonPath)), installed.Version);
    }

    public static async Task<IReadOnlyList<ScreenAgentValidationItem>> CheckConnectivityAsync(
        ScreenAgentInstallManifest manifest,
        CancellationToken cancellationToken)
    {
        using var framework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        // The framework item is always first and is present even when the manifest lists no hosts.
        var items = new List<ScreenAgentValidationItem> { FrameworkItem(framework?.GetValue("Release")) };
        // Hosts are checked one after another, so the worst case is 10 seconds per host. With 3
        // unreachable hosts that is about 30 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        foreach (var host in manifest.ConnectivityHosts)
            items.Add(await CheckHostAsync(http, host, cancellationToken));
        return items;
    }

    /// <summary>The Release value exists once any .NET Framework 4.5 or later is installed.</summary>
    internal static ScreenAgentValidationItem FrameworkItem(object? release) =>
        release is int number
            ? new ScreenAgentValidationItem(FrameworkName, "pass", $".NET Framework 4 release {number} is installed.")
            : new ScreenAgentValidationItem(FrameworkName, "fail", ".NET Framework 4 or newer was not found.");

    /// <summary>
    /// Any HTTPS answer, whatever its status, proves the destination is reachable through TLS;
    /// anything else can only be reported as unconfirmed.
    /// </summary>
    internal static async Task<ScreenAgentValidationItem> CheckHostAsync(HttpClient http, string host, CancellationToken cancellationToken)
    {
        var name = $"HTTPS {host}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, $"https://{host}/");
            using var response = await http.SendAsync(request, cancellationToken);
            return new ScreenAgentValidationItem(name, "pass", $"Reachable (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception exception) when (exception is HttpRequestException or UriFormatException ||
                                          exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new ScreenAgentValidationItem(name, "warning", $"Could not be confirmed: {exception.Message}");
        }
    }

    /// <summary>
    /// The configuration is this manifest's profile when it holds the approved access key or a
    /// template byte for byte; a config naming the other approved profile is that one; anything
    /// else installed is Unknown.
    /// </summary>
    internal static ScreenAgentProfileKind JudgeProfile(ScreenAgentInstallManifest manifest, string? ini, string? json)
    {
        // Each file is paired with its own template hash. A missing file drops out, and with none
        // left the result is Unknown.
        var files = new[] { (Text: ini, Template: manifest.IniTemplateSha256), (Text: json, Template: manifest.JsonTemplateSha256) }
            .Where(file => file.Text is not null)
            .ToArray();
        var target = KindOf(manifest.ProfileName);
        // A template match hashes the text exactly as read. The access key is trimmed before
        // hashing.
        if (files.Any(file => Matches(file.Template, Sha256(file.Text!)) ||
                              AccessKeyIdRegex().Match(file.Text!) is { Success: true } key &&
                              Matches(manifest.AccessKeyIdSha256, Sha256(key.Groups["value"].Value.Trim()))))
            return target;
        var named = files
            .Select(file => ProfileNameRegex().Match(file.Text!))
            .Where(match => match.Success)
            .Select(match => KindOf(match.Groups["value"].Value.Trim()))
            .FirstOrDefault(kind => kind is ScreenAgentProfileKind.Nations or ScreenAgentProfileKind.Nrtc && kind != target);
        // NotInstalled is the enum default and KindOf never returns it, so here it means no other
        // profile was named.
        return named == default ? ScreenAgentProfileKind.Unknown : named;
    }

    /// <summary>
    /// NotInstalled, Unknown or any unparsable name maps to Unknown.
    /// </summary>
    internal static ScreenAgentProfileKind KindOf(string profileName) =>
        Enum.TryParse<ScreenAgentProfileKind>(profileName, ignoreCase: true, out var kind) &&
        kind is ScreenAgentProfileKind.Nations or ScreenAgentProfileKind.Nrtc
            ? kind
            : ScreenAgentProfileKind.Unknown;

    internal static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Lowercase hex, always 64 characters.
    /// </summary>
    internal static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A blank expected hash never matches, so a manifest without one cannot approve anything.
    /// </summary>
    internal static bool Matches(string? expectedSha256, string actualSha256) =>
        !string.IsNullOrWhiteSpace(expectedSha256) && string.Equals(expectedSha256, actualSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The manifest's product and every product installed under its upgrade code, each with the
    /// version its uninstall entry gives.
    /// </summary>
    internal static IReadOnlyList<(string? ProductCode, string? Version)> InstalledProducts(ScreenAgentInstallManifest manifest)
    {
        var candidates = new List<string> { manifest.ProductCode };
        // A braced product code is 38 characters; the 39th is the terminating null the call
        // writes.
        var product = new StringBuilder(39);
        // Enumeration stops at the first nonzero return, whether that means no more products or an
        // error.
        for (var index = 0; !string.IsNullOrWhiteSpace(manifest.UpgradeCode) &&
                            MsiEnumRelatedProducts(manifest.UpgradeCode, 0, index, product) == 0; index++)
            candidates.Add(product.ToString());

        var found = new List<(string? ProductCode, string? Version)>();
        // A product found both in the manifest and through its upgrade code is checked only once.
        foreach (var code in candidates.Where(code => !string.IsNullOrWhiteSpace(code)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var entry = root.OpenSubKey($@"{UninstallPath}\{code}");
                if (entry is null) continue;
                found.Add((code, entry.GetValue("DisplayVersion") as string));
                // The first view holding the entry wins, so a product is listed once even if both
                // views have it.
                break;
            }
        }
        return found;
    }

    private static string? ReadConfig(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgradeCode, int reserved, int productIndex, StringBuilder productBuffer);

    /// <summary>
    /// This covers access_key_id, access-key-id and accessKeyId, in INI form with = or JSON form
    /// with :. The value ends at a quote, a comma or the line end.
    /// </summary>
    [GeneratedRegex("(?im)[\"']?access[_-]?key[_-]?id[\"']?\\s*[:=]\\s*\"?(?<value>[^\"\\r\\n,]+)")]
    private static partial Regex AccessKeyIdRegex();

    /// <summary>
    /// Anchored to a line start, so a JSON "profile" key is found only when it begins its own line.
    /// </summary>
    [GeneratedRegex("(?im)^\\s*[\"']?profile[\"']?\\s*[:=]\\s*\"?(?<value>[^\"\\r\\n,]+)")]
    private static partial Regex ProfileNameRegex();
}
