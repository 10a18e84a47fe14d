/*
 * Runs a staged network and hardware qualification scan against a server and shows the outcome,
 * either as a new-hire check that needs an invitation token or as a quick pre-shift check that
 * needs only an email. The Start handler validates input and then runs the steps in a fixed order:
 * session start, environment and hardware capture, idle latency, UDP, throughput, reliability, and
 * submission. Each step marks its stage text active and then completed, and maps its progress into
 * a fixed slice of the 0–100 bar. The _cancellation field is the shared run state: it is non-null
 * only during a scan, so it drives IsBusy and lets Cancel stop the awaited steps. After the server
 * returns a decision, the submission and decision are saved as a local JSON receipt and the result
 * panel is filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last resort only: the NETWORK_TEST_SERVER variable wins first, then the assembly metadata
    /// value read by GetDefaultServerUrl.
    /// </summary>
    private const string FallbackServerUrl = "http://localhost:5046";
    /// <summary>
    /// Stage text colours for the three stage states (not reached, running, done), created once and
    /// shared by every instance.
    /// </summary>
    private static readonly Brush PendingBrush = new SolidColorBrush(Color.FromRgb(0x81, 0x90, 0x9d));
    private static readonly Brush ActiveBrush = Brushes.White;
    private static readonly Brush CompletedBrush = new SolidColorBrush(Color.FromRgb(0xff, 0x74, 0x68));
    /// <summary>
    /// Created at the start of a run, then disposed and set back to null in its finally block;
    /// IsBusy and Cancel both depend on that.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private readonly ScanMode _mode;

    /// <summary>
    /// When a host sets this, message boxes and the support window are owned by the host rather
    /// than by this window.
    /// </summary>
    internal Window? HostWindow { get; set; }
    /// <summary>
    /// When set, the Support button calls this instead of opening its own SupportWindow.
    /// </summary>
    internal Action? OpenSupport { get; set; }

    internal bool IsBusy => _cancellation is not null;

    internal string CandidateEmail
    {
        get => EmailTextBox.Text;
        set => EmailTextBox.Text = value;
    }

    private Window DialogOwner => HostWindow ?? this;

    /// <summary>
    /// Setting the column width to zero, and not only collapsing the sidebar, removes the space the
    /// sidebar would otherwise still reserve.
    /// </summary>
    internal void HideWorkflowSidebar()
    {
        WorkflowSidebar.Visibility = Visibility.Collapsed;
        WorkflowSidebarColumn.Width = new GridLength(0);
        SupportButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The quick pre-shift mode swaps the texts and hides the invitation panel, because only
    /// NewHire requires a token (see the check in StartButton_Click).
    /// </summary>
    public MainWindow(ScanMode mode = ScanMode.NewHire)
    {
        InitializeComponent();
        _mode = mode;
        if (mode == ScanMode.QuickPreshift)
        {
            ScanHeading.Text = "Quick Pre-Shift Scan";
            ScanDescription.Text =
                "Short hardware, connectivity, and readiness snapshot using your registered email.";
            InvitationPanel.Visibility = Visibility.Collapsed;
            DetailText.Text = "Usually about a minute. Includes a short speed test and 20-second reliability check.";
            StartButton.Content = "Run quick scan";
        }

        // Because ?? tests only for null, an environment variable set to an empty string is used
        // as-is and does not fall through to the default.
        ServerUrlTextBox.Text = Environment.GetEnvironmentVariable("NETWORK_TEST_SERVER")
            ?? GetDefaultServerUrl();
        // Only the value "true", in any letter case, reveals the expander; an unset or other value
        // leaves it as the XAML defines it.
        if (string.Equals(
            Environment.GetEnvironmentVariable("NETWORK_TEST_SHOW_DEVELOPMENT_SETTINGS"),
            "true",
            StringComparison.OrdinalIgnoreCase))
        {
            // Operators normally do not need a server address. The advanced setting remains
            // available for development and support environments.
            DevelopmentSettingsExpander.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes the first assembly metadata entry keyed NetworkTestServerUrl; with no such entry, or a
    /// null value, it returns FallbackServerUrl.
    /// </summary>
    internal static string GetDefaultServerUrl()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "NetworkTestServerUrl")
            ?.Value ?? FallbackServerUrl;
    }

    /// <summary>
    /// This is an async void event handler, so every exception is caught inside; anything that
    /// escaped could not be observed by a caller.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Email format is checked with MailAddress.TryCreate in both modes. The token is required
        // only in NewHire mode, yet the token box's value is still sent in quick mode.
        if (!System.Net.Mail.MailAddress.TryCreate(EmailTextBox.Text, out _) ||
            (_mode == ScanMode.NewHire && string.IsNullOrWhiteSpace(InvitationTokenBox.Password)))
        {
            MessageBox.Show(
                DialogOwner,
                _mode == ScanMode.NewHire
                    ? "Enter a valid email address and invitation token."
                    : "Enter your registered email address.",
                "Check your details");
            return;
        }

        // The inputs are locked and the stages reset before the token source exists, so a run
        // never starts with editable fields.
        SetRunningState(running: true);
        ResetStages();
        ResultPanel.Visibility = Visibility.Collapsed;
        _cancellation = new CancellationTokenSource();
        var cancellationToken = _cancellation.Token;
        // Captured before the session request, so the submitted start-to-end span includes session
        // setup.
        var startedAt = DateTimeOffset.UtcNow;
        // Uses "development" when the assembly has no version; the same string goes into both the
        // session request and the submission.
        string clientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "development";

        try
        {
            // The using declaration disposes the client when the try block exits, whether the run
            // completes, is cancelled or fails.
            using var client = new NetworkTestClient(ServerUrlTextBox.Text);

            ActivateStage(StageSession, "Starting secure session", 3);
            var session = await client.StartSessionAsync(
                new StartSessionRequest(
                    EmailTextBox.Text,
                    InvitationTokenBox.Password,
                    clientVersion,
                    _mode),
                cancellationToken);
            CompleteStage(StageSession);
            // A mode mismatch throws into the general error handler below, so nothing is measured
            // or submitted for a session of the wrong type.
            if (session.Mode != _mode)
            {
                throw new InvalidOperationException(
                    "The server returned a different scan type. Update Mission Control and try again.");
            }

            // This step has no sub-progress: the bar jumps to 10, and the detail line shows the
            // captured connection and usable RAM.
            ActivateStage(StageEnvironment, "Checking network environment", 10);
            var environment = EnvironmentInspector.Capture();
            var hardware = HardwareInspector.Capture();
            DetailText.Text =
                $"{environment.Connection} via {environment.InterfaceName}; " +
                $"{hardware.CpuArchitecture} with {hardware.UsablePhysicalMemoryGb:F1} GB usable RAM";
            CompleteStage(StageEnvironment);

            ActivateStage(StageLatency, "Measuring idle connection quality", 14);
            // Probe progress fills 14 to 31. With 20 probes and 10 done: 14 + 17 × 10 / 20 = 22.5.
            var latency = await client.MeasureLatencyAsync(
                session.Policy.LatencyProbeCount,
                completed => SetSectionProgress(14, 31, completed, session.Policy.LatencyProbeCount),
                cancellationToken);
            CompleteStage(StageLatency);

            ActivateStage(StageUdp, "Measuring UDP voice quality", 33);
            // The callback value is scaled into 33 to 48; a value of 0.5 gives 33 + 15 × 0.5 =
            // 40.5.
            var udpQuality = await client.MeasureUdpQualityAsync(
                progress => TestProgress.Value = 33 + 15 * progress,
                cancellationToken);
            CompleteStage(StageUdp);

            ActivateStage(StageThroughput, "Measuring download and upload", 50);
            // Receives the idle latency result. Progress runs through UpdateThroughputProgress (50
            // to 70) and is then pinned to 70 once the step returns.
            var throughputResult = await client.MeasureThroughputAsync(
                latency,
                UpdateThroughputProgress,
                cancellationToken);
            var throughput = throughputResult.Throughput;
            var loadedLatency = throughputResult.LoadedLatency;
            TestProgress.Value = 70;
            CompleteStage(StageThroughput);

            ActivateStage(StageReliability, "Observing connection reliability", 72);
            // Progress fills 72 to 92 over the policy's duration. For 20 seconds with 5 done: 72 +
            // 20 × 5 / 20 = 77, and the detail shows "00:15 remaining"; Math.Max keeps the
            // remaining time from going negative.
            var reliability = await client.ObserveReliabilityAsync(
                session.Policy.ReliabilityDurationSeconds,
                completed =>
                {
                    SetSectionProgress(72, 92, completed, session.Policy.ReliabilityDurationSeconds);
                    var remaining = TimeSpan.FromSeconds(
                        Math.Max(0, session.Policy.ReliabilityDurationSeconds - completed));
                    DetailText.Text = $"Reliability observation: {remaining:mm\\:ss} remaining.";
                },
                cancellationToken);
            CompleteStage(StageReliability);

            ActivateStage(StageResult, "Submitting measurements", 95);
            // The end time is taken here, after reliability, so the recorded span covers every
            // measurement but not the upload of the submission itself.
            var submission = new QualificationSubmission(
                session.SessionId,
                startedAt,
                DateTimeOffset.UtcNow,
                environment,
                hardware,
                latency,
                udpQuality,
                loadedLatency,
                throughput,
                reliability,
                clientVersion);
            // The receipt is saved only after the server returns a decision, because its file name
            // is the server's TestId. Cancel no longer stops it then, as the result is already
            // submitted. If saving fails, the generic error path below reports the test as not
            // completed.
            var decision = await client.SubmitAsync(submission, cancellationToken);
            await SaveReceiptAsync(submission, decision, CancellationToken.None);
            CompleteStage(StageResult);

            // The result panel is filled before the final status so that both appear together once
            // the run ends.
            ShowResult(decision, hardware, latency, udpQuality, loadedLatency, throughput, reliability);
            StatusText.Text = "Test completed";
            DetailText.Text = $"Receipt {decision.TestId:N} saved locally.";
            TestProgress.Value = 100;
        }
        catch (OperationCanceledException)
        {
            // This handler must come before the general Exception handler, which would otherwise
            // also catch cancellations and report them as failures.
            StatusText.Text = "Test cancelled";
            DetailText.Text = "No qualification result was submitted.";
        }
        catch (Exception exception)
        {
            // Any other failure, including a failed receipt save, is shown both in the detail line
            // and in a warning box owned by DialogOwner.
            StatusText.Text = "Test could not be completed";
            DetailText.Text = exception.Message;
            MessageBox.Show(DialogOwner, exception.Message, "Network qualification",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every path: controls are restored and the source is disposed, and clearing
            // the field makes IsBusy false and turns Cancel into a no-op.
            SetRunningState(running: false);
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// When no scan is running, _cancellation is null and the click does nothing.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => _cancellation?.Cancel();

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (OpenSupport is not null)
        {
            OpenSupport();
            return;
        }

        // Opens modally on the Tools page, seeded with the current server address and email.
        var support = new SupportWindow(
            ServerUrlTextBox.Text,
            EmailTextBox.Text,
            SupportPage.Tools)
        {
            Owner = DialogOwner
        };
        support.ShowDialog();
    }

    /// <summary>
    /// While running, Cancel is the only control left enabled; when idle it is the only one
    /// disabled.
    /// </summary>
    private void SetRunningState(bool running)
    {
        StartButton.IsEnabled = !running;
        SupportButton.IsEnabled = !running;
        CancelButton.IsEnabled = running;
        EmailTextBox.IsEnabled = !running;
        InvitationTokenBox.IsEnabled = !running;
        ServerUrlTextBox.IsEnabled = !running;
    }

    /// <summary>
    /// Every stage goes back to pending. Session is then made white at once but stays normal weight
    /// until ActivateStage makes it semibold.
    /// </summary>
    private void ResetStages()
    {
        foreach (var stage in Stages())
        {
            stage.Foreground = PendingBrush;
            stage.FontWeight = FontWeights.Normal;
        }

        StageSession.Foreground = ActiveBrush;
        TestProgress.Value = 0;
    }

    private void ActivateStage(TextBlock stage, string status, double progress)
    {
        stage.Foreground = ActiveBrush;
        stage.FontWeight = FontWeights.SemiBold;
        StatusText.Text = status;
        DetailText.Text = "Keep this application open until the test finishes.";
        TestProgress.Value = progress;
    }

    private static void CompleteStage(TextBlock stage)
    {
        stage.Foreground = CompletedBrush;
        stage.FontWeight = FontWeights.SemiBold;
    }

    /// <summary>
    /// Math.Max guards a total of zero, which leaves the bar at start when completed is 0. The
    /// double operands keep the division from being truncated to an integer.
    /// </summary>
    private void SetSectionProgress(double start, double end, int completed, int total)
    {
        TestProgress.Value = start + (end - start) * completed / Math.Max(total, 1);
    }

    /// <summary>
    /// Download fills 50 to 60 and any other phase fills 60 to 70; for example, upload at 0.4 gives
    /// 60 + 10 × 0.4 = 64.
    /// </summary>
    private void UpdateThroughputProgress(ThroughputProgress progress)
    {
        double phaseBase = progress.Phase == ThroughputPhase.Download ? 50 : 60;
        TestProgress.Value = phaseBase + 10 * progress.FractionComplete;
        StatusText.Text = progress.Phase == ThroughputPhase.Download
            ? "Measuring download and loaded latency"
            : "Measuring upload and loaded latency";
    }

    private void ShowResult(
        QualificationDecision decision,
        HardwareSnapshot hardware,
        LatencyMetrics latency,
        UdpQualityMetrics udpQuality,
        LoadedLatencyMetrics loadedLatency,
        ThroughputMetrics throughput,
        ReliabilityMetrics reliability)
    {
        // The heading shows the outcome's enum name, except PassedWithWarnings, which reads
        // "Conditional pass".
        ResultHeading.Text = decision.Outcome == QualificationOutcome.PassedWithWarnings
            ? "Conditional pass"
            : decision.Outcome.ToString();
        // Quick scans collapse the outcome into ready or needs attention; Passed and
        // PassedWithWarnings both count as ready. This overrides the heading set just above.
        if (_mode == ScanMode.QuickPreshift)
        {
            ResultHeading.Text = decision.Outcome is QualificationOutcome.Passed or QualificationOutcome.PassedWithWarnings
                ? "Quick scan: ready"
                : "Quick scan: needs attention";
        }
        // The UDP round-trip time and jitter read "Unavailable" when the metrics are marked
        // unavailable, but UDP loss is always printed. Missing device name or Windows profile
        // shows "Not collected".
        MetricsText.Text =
            $"Download {throughput.DownloadMbps:F1} Mbps   |   Upload {throughput.UploadMbps:F1} Mbps\n" +
            $"Latency {latency.AverageMs:F1} ms   |   Jitter {latency.JitterMs:F1} ms   |   " +
            $"Loss {latency.PacketLossPercent:F1}%   |   Interruptions {reliability.Disconnects}\n" +
            $"UDP RTT {FormatUdpMetric(udpQuality, udpQuality.AverageRttMs, "ms")}   |   " +
            $"UDP jitter {FormatUdpMetric(udpQuality, udpQuality.JitterMs, "ms")}   |   " +
            $"UDP loss {udpQuality.RoundTripPacketLossPercent:F1}%\n" +
            $"Loaded download {loadedLatency.Download.AverageMs:F1} ms " +
            $"(+{loadedLatency.DownloadIncreaseMs:F1})   |   " +
            $"Loaded upload {loadedLatency.Upload.AverageMs:F1} ms " +
            $"(+{loadedLatency.UploadIncreaseMs:F1})\n\n" +
            $"Device {hardware.DeviceName ?? "Not collected"}   |   " +
            $"Windows profile {hardware.WindowsProfile ?? "Not collected"}\n" +
            $"{hardware.OperatingSystemVersion}   |   {hardware.CpuArchitecture}\n" +
            $"{hardware.CpuModel}   |   {hardware.LogicalProcessorCount} logical processors\n" +
            $"RAM {hardware.InstalledPhysicalMemoryGb:F1} GB installed   |   " +
            $"{hardware.UsablePhysicalMemoryGb:F1} GB usable   |   " +
            $"{hardware.AvailablePhysicalMemoryGb:F1} GB currently available\n" +
            $"{hardware.MonitorCount} monitor(s)   |   " +
            $"{hardware.SystemDriveFreeGb:F1} GB free of {hardware.SystemDriveTotalGb:F1} GB " +
            $"on {hardware.SystemDrive}\n" +
            $"Audio devices: {FormatAudioDevices(hardware.AudioDevices)}";
        ReasonsList.ItemsSource = decision.Reasons;
        // Superseded is styled the same as Failed because neither result can be relied on.
        bool failed = decision.Outcome is QualificationOutcome.Failed
            or QualificationOutcome.Superseded;
        // SetResourceReference links these brushes to theme keys, so a later theme change restyles
        // the panel without calling this method again.
        ResultPanel.SetResourceReference(
            Border.BackgroundProperty,
            failed ? "Theme.Danger" : "Theme.Tint");
        ResultPanel.SetResourceReference(
            Border.BorderBrushProperty,
            failed ? "Theme.DangerBorder" : "Theme.TintBorder");
        ResultHeading.SetResourceReference(
            TextBlock.ForegroundProperty,
            failed ? "Theme.DangerInk" : "Theme.PurpleInk");
        ResultPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Null and empty lists both give "None detected". Otherwise each device looks like "Name
    /// [Transport] x2 (likely headset)", with the devices joined by "; ".
    /// </summary>
    private static string FormatAudioDevices(IReadOnlyList<AudioDeviceSnapshot> devices)
    {
        if (devices is null || devices.Count == 0)
        {
            return "None detected";
        }

        return string.Join("; ", devices.Select(device =>
            $"{device.Name} [{device.Transport}]" +
            (device.Count > 1 ? $" x{device.Count}" : string.Empty) +
            (device.LikelyHeadset ? " (likely headset)" : string.Empty)));
    }

    /// <summary>
    /// One Available flag decides for every UDP value passed in, whatever the value itself is.
    /// </summary>
    private static string FormatUdpMetric(
        UdpQualityMetrics metrics,
        double value,
        string unit) =>
        metrics.Available ? $"{value:F1} {unit}" : "Unavailable";

    /// <summary>
    /// The receipt is written to the LocalApplicationData\NetworkQualification\receipts\ folder,
    /// named by the TestId as 32 hex digits without hyphens. File.Create overwrites an existing
    /// receipt with the same id. The web defaults give camelCase keys under top-level "submission"
    /// and "decision" properties.
    /// </summary>
    private static async Task SaveReceiptAsync(
        QualificationSubmission submission,
        QualificationDecision decision,
        CancellationToken cancellationToken)
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NetworkQualification",
            "receipts");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"{decision.TestId:N}.json");
        await using var stream = File.Create(path);
        await System.Text.Json.JsonSerializer.SerializeAsync(
            stream,
            new { submission, decision },
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
            {
                WriteIndented = true
            },
            cancellationToken);
    }

    /// <summary>
    /// Listed in the same order the scan runs; ResetStages uses this to return all of them to
    /// pending.
    /// </summary>
    private IEnumerable<TextBlock> Stages()
    {
        yield return StageSession;
        yield return StageEnvironment;
        yield return StageLatency;
        yield return StageUdp;
        yield return StageThroughput;
        yield return StageReliability;
        yield return StageResult;
    }
}
