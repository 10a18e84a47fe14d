/*
 * Shows a disk encryption report in a window and offers guidance links for the device. The
 * constructor copies the assessment, a system summary, the findings and the recommendations into
 * named controls, and it keeps the report for later button clicks. The click handlers build search
 * URIs from the report's manufacturer and model and pass them to the shell to open. The two Build
 * methods are static and read only the report.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NetworkQualification.Client;

public partial class DiskEncryptionWindow : Window
{
    /// <summary>
    /// Kept from construction so that later guidance clicks build their URIs from the same report
    /// that is on screen.
    /// </summary>
    private readonly DiskEncryptionReport _report;

    public DiskEncryptionWindow(DiskEncryptionReport report)
    {
        InitializeComponent();
        _report = report;
        AssessmentText.Text = report.Assessment;
        // Only the exact, case-sensitive string "Protected" gets the first colour; every other
        // assessment text gets the second.
        AssessmentText.Foreground = report.Assessment == "Protected"
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28784D"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#974F28"));
        SystemText.Text =
            $"{report.WindowsEdition} | {report.WindowsVersion}\n" +
            $"{DeviceIdentity(report)} | Firmware {report.FirmwareType} | " +
            $"Secure Boot {Format(report.SecureBootEnabled)} | TPM {Format(report.Tpm.Present)}";
        // Findings come first, followed by inspection notes, in a single list; ToArray gives the
        // binding a fixed snapshot.
        FindingsList.ItemsSource = report.Findings.Concat(report.InspectionNotes).ToArray();
        RecommendationsList.ItemsSource = report.Recommendations;
        // Both device-specific searches need a manufacturer or a model; with neither, they would
        // search only the fixed terms, so both buttons are disabled.
        var hasManufacturer = !string.IsNullOrWhiteSpace(report.SystemManufacturer) ||
                              !string.IsNullOrWhiteSpace(report.SystemModel);
        ManufacturerGuidanceButton.IsEnabled = hasManufacturer;
        VideoGuidanceButton.IsEnabled = hasManufacturer;
    }

    internal static Uri BuildManufacturerGuidanceUri(DiskEncryptionReport report)
    {
        var manufacturer = report.SystemManufacturer ?? string.Empty;
        var model = report.SystemModel ?? string.Empty;
        var manufacturerKey = manufacturer.ToLowerInvariant();
        // Lowercased substring tests run in a fixed order and the first match picks the support
        // site. A manufacturer that matches no key gives an empty site, so the query gets no site
        // restriction.
        var supportSite = manufacturerKey.Contains("hewlett") || manufacturerKey.Contains("hp")
            ? "support.hp.com"
            : manufacturerKey.Contains("lenovo")
                ? "support.lenovo.com"
                : manufacturerKey.Contains("dell")
                    ? "dell.com/support"
                    : manufacturerKey.Contains("asus")
                        ? "asus.com/support"
                        : manufacturerKey.Contains("acer")
                            ? "community.acer.com"
                            : manufacturerKey.Contains("micro-star") || manufacturerKey.Contains("msi")
                                ? "msi.com/support"
                                : manufacturerKey.Contains("gigabyte")
                                    ? "gigabyte.com/support"
                                    : string.Empty;
        // Null or blank parts are dropped before joining, so a missing site, manufacturer or model
        // leaves no gap. With all three missing, the query is just "Secure Boot TPM BitLocker".
        // EscapeDataString then percent-encodes the spaces and the colon.
        var query = string.Join(' ', new[]
        {
            string.IsNullOrWhiteSpace(supportSite) ? null : $"site:{supportSite}",
            manufacturer,
            model,
            "Secure Boot TPM BitLocker"
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return new Uri("https://www.bing.com/search?q=" + Uri.EscapeDataString(query));
    }

    internal static Uri BuildVideoGuidanceUri(DiskEncryptionReport report)
    {
        // A null manufacturer or model interpolates as empty text; Trim removes only the leading
        // and trailing spaces this leaves.
        var query = $"{report.SystemManufacturer} {report.SystemModel} enable Secure Boot TPM BitLocker";
        return new Uri("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query.Trim()));
    }

    private void MicrosoftGuidance_Click(object sender, RoutedEventArgs e) =>
        Open(BitLockerInspector.GuidanceUrl);

    private void ManufacturerGuidance_Click(object sender, RoutedEventArgs e) =>
        Open(BuildManufacturerGuidanceUri(_report).AbsoluteUri);

    private void VideoGuidance_Click(object sender, RoutedEventArgs e) =>
        Open(BuildVideoGuidanceUri(_report).AbsoluteUri);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// UseShellExecute makes the shell hand the URL to its registered handler rather than starting
    /// it as an executable.
    /// </summary>
    private static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Null means the state could not be read; false is not split into off and absent, hence the
    /// combined wording.
    /// </summary>
    private static string Format(bool? value) =>
        value is null ? "unknown" : (value.Value ? "enabled" : "disabled or unavailable");

    private static string DeviceIdentity(DiskEncryptionReport report) =>
        string.Join(' ', new[] { report.SystemManufacturer, report.SystemModel }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
