/*
 * A WPF window that serves either a support tools page or a diagnostics page, chosen once in the
 * constructor. It runs long operations against a support server: gathering and uploading
 * diagnostics with optional elevated cleanup, installing ScreenAgent or walking the three-step
 * NRTC repair, and an elevated read-only disk encryption check. The two server-backed runs share
 * one CancellationTokenSource field, whose presence marks a run in progress. SetRunning locks the
 * controls and turns the close button into Cancel, and each run clears the field and unlocks in
 * its finally block. HostWindow and NavigateHome let an embedding window own its dialogs and take
 * over navigation.
 */
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Windows;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// Picks which controls the constructor shows; Tools is the default page.
/// </summary>
public enum SupportPage
{
    Tools,
    Diagnostics,
}

public partial class SupportWindow : Window
{
    private readonly string _serverUrl;
    /// <summary>
    /// Non-null only while RunButton_Click or RunScreenAgentAsync is past validation; IsBusy,
    /// UpdateUploadFields and CheckEncryptionButton_Click read it, and CloseButton_Click cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set only by a successful encryption check and fed into the next diagnostic bundle; a failed
    /// check leaves any earlier report in place.
    /// </summary>
    private DiskEncryptionReport? _diskEncryptionReport;
    private readonly SupportPage _page;

    /// <summary>
    /// When set, dialogs are owned by this window and the idle close button reads "Home" instead of
    /// "Close".
    /// </summary>
    internal Window? HostWindow { get; set; }
    internal Action? NavigateHome { get; set; }
    /// <summary>
    /// Also true during the encryption check, because that handler keeps CheckEncryptionButton
    /// disabled until it finishes.
    /// </summary>
    internal bool IsBusy => _cancellation is not null || !CheckEncryptionButton.IsEnabled;
    internal string CandidateEmail { get => SupportEmailTextBox.Text; set => SupportEmailTextBox.Text = value; }
    /// <summary>
    /// Message boxes and child dialogs parent to the embedding window when there is one, otherwise
    /// to this window.
    /// </summary>
    private Window DialogOwner => HostWindow ?? this;

    public SupportWindow(string serverUrl, string email, SupportPage page = SupportPage.Tools)
    {
        InitializeComponent();
        _serverUrl = serverUrl;
        _page = page;
        SupportEmailTextBox.Text = email ?? string.Empty;
        var diagnostics = page == SupportPage.Diagnostics;
        DiagnosticsOptions.Visibility = diagnostics ? Visibility.Visible : Visibility.Collapsed;
        foreach (var element in new FrameworkElement[] { EncryptionTool, WindowsAppTool, WhenIWorkTool, NrtcScreenAgentTool, CleanupTool })
            element.Visibility = diagnostics ? Visibility.Collapsed : Visibility.Visible;
        PageHeading.Text = diagnostics ? "Diagnostics" : "Support Tools";
        Title = $"Dalvobex Mission Control - {PageHeading.Text}";
        PageDescription.Text = diagnostics
            ? "Choose the logs requested by support and upload them securely."
            : "Repair software and check your device's disk encryption.";
        RunButton.Content = diagnostics ? "Gather and upload" : "Run SRW/BELVOTO cleanup";
        // On the tools page the run button starts disabled; UpdateUploadFields below enables it
        // only once CleanupCheck is ticked.
        RunButton.IsEnabled = diagnostics;
        if (!diagnostics)
        {
            // The four log options sit in the collapsed DiagnosticsOptions panel here, so a
            // cleanup run from this page gathers inventory and check results but none of these
            // logs.
            EventLogsCheck.IsChecked = GcbaCheck.IsChecked = ScreenAgentCheck.IsChecked = BelvotoLogsCheck.IsChecked = false;
            // The section is removed before it is reinserted because a WPF element can have only
            // one parent. The index is read after the removal, so the email field lands directly
            // under CleanupTool.
            SupportContent.Children.Remove(EmailSection);
            SupportContent.Children.Insert(SupportContent.Children.IndexOf(CleanupTool) + 1, EmailSection);
        }
        // Applies the page's initial visibility to the email, consent, status and run controls;
        // the NRTC button text is only refreshed on the tools page, where that tool is shown.
        UpdateUploadFields();
        if (!diagnostics)
            UpdateNrtcStep();
    }

    internal void HideWorkflowSidebar()
    {
        // Zeroing the column width as well as collapsing the sidebar stops the grid from reserving
        // space for it.
        WorkflowSidebar.Visibility = Visibility.Collapsed;
        WorkflowSidebarColumn.Width = new GridLength(0);
        CloseButton.Content = "Home";
    }

    private void CleanupSelection_Changed(object sender, RoutedEventArgs e)
    {
        // Checkbox events can fire while InitializeComponent is still building the tree, before
        // RunButton is assigned; the null check skips those calls.
        if (RunButton is not null) UpdateUploadFields();
    }

    private void UpdateUploadFields()
    {
        // Upload fields are needed on the diagnostics page always, and on the tools page only when
        // cleanup is ticked, because cleanup always uploads a bundle first.
        var required = _page == SupportPage.Diagnostics || CleanupCheck.IsChecked == true;
        var visibility = required ? Visibility.Visible : Visibility.Collapsed;
        EmailSection.Visibility = ConsentCheck.Visibility = UploadStatusPanel.Visibility = RunButton.Visibility = visibility;
        // Stays disabled while a run holds the token source, even if the fields become visible.
        RunButton.IsEnabled = required && _cancellation is null;
        // Clearing consent when the fields hide means unticking and re-ticking cleanup asks for
        // consent again.
        if (!required) ConsentCheck.IsChecked = false;
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click and against starting while the encryption check is
        // running.
        if (IsBusy) return;
        // Read once before any await; it is later set to false if the cleanup consent dialog is
        // declined, turning the run into an upload only.
        var cleanupRequested = CleanupCheck.IsChecked == true;
        // MailAddress.TryCreate checks the address format only.
        if (!MailAddress.TryCreate(SupportEmailTextBox.Text, out _))
        {
            MessageBox.Show(DialogOwner, "Enter a valid email address.", "Check your details");
            return;
        }
        if (ConsentCheck.IsChecked != true)
        {
            MessageBox.Show(DialogOwner, "Confirm the diagnostic upload consent before continuing.", "Consent required");
            return;
        }

        SetRunning(true);
        _cancellation = new CancellationTokenSource();
        var cancellationToken = _cancellation.Token;
        // Declared outside the try so the finally block can remove the bundle's folder even when a
        // later step fails.
        string? archivePath = null;
        var rebootRecommended = false;
        CleanupConsentWindow? cleanupConsent = null;
        try
        {
            using var client = new SupportClient(_serverUrl);
            SupportStatusText.Text = "Preparing secure upload";
            SupportDetailText.Text = cleanupRequested ? "Checking upload availability before cleanup." : "Checking upload availability for this email address.";
            // Progress milestones: 5 for the session, 15 while gathering, 45 to 80 while
            // uploading, 82 after upload and 100 at the end.
            SupportProgress.Value = 5;
            var clientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "development";
            // Each run, cleanup or not, needs AllowDiagnostics because a bundle is always
            // uploaded; cleanup also needs AllowCleanup, checked first so its message wins.
            var session = await client.StartSessionAsync(new StartSupportSessionRequest(SupportEmailTextBox.Text, null, clientVersion), cancellationToken);
            if (cleanupRequested && !session.AllowCleanup)
                throw new InvalidOperationException("This support session does not authorize SRW/BELVOTO cleanup.");
            if (!session.AllowDiagnostics)
                throw new InvalidOperationException("This support session does not authorize diagnostic collection.");

            SupportStatusText.Text = "Checking configured processes and services";
            SupportDetailText.Text = "Loading the current support checklist from Dalvobex.";
            var definitions = await client.GetCheckDefinitionsAsync(cancellationToken);
            // Checks are evaluated locally against server-supplied definitions; the results go
            // into the bundle and, when there are any, are also submitted on their own.
            var checkResults = ProcessServiceChecker.Check(definitions);
            SupportStatusText.Text = "Gathering diagnostics";
            SupportProgress.Value = 15;
            var progress = new Progress<string>(message => SupportDetailText.Text = message);
            var bundle = await SupportBundleCollector.CollectAsync(new SupportCollectionOptions(
                EventLogsCheck.IsChecked == true,
                GcbaCheck.IsChecked == true,
                ScreenAgentCheck.IsChecked == true,
                BelvotoLogsCheck.IsChecked == true,
                InventoryCheck.IsChecked == true || cleanupRequested,
                checkResults,
                _diskEncryptionReport), progress, cancellationToken);
            archivePath = bundle.ArchivePath;
            if (checkResults.Count > 0)
            {
                SupportStatusText.Text = "Recording process and service checks";
                await client.SubmitCheckRunAsync(new SupportCheckSubmission(
                    DateTimeOffset.UtcNow, Environment.MachineName, Environment.UserName, checkResults), cancellationToken);
            }
            if (cleanupRequested)
            {
                // Falls back to a fresh scan when the bundle returned no inventory.
                var inventory = bundle.Inventory ?? await SrwInventoryScanner.ScanAsync(cancellationToken);
                var inventoryCount = inventory.Applications.Count + inventory.LocalAccounts.Count + inventory.Folders.Count + inventory.RegistryKeys.Count;
                cleanupConsent = new CleanupConsentWindow(inventory) { Owner = DialogOwner };
                // Any result other than true, including closing the dialog, cancels cleanup.
                // Example: four empty lists give inventoryCount 0 and the "no approved cleanup
                // targets" message.
                if (cleanupConsent.ShowDialog() != true)
                {
                    cleanupRequested = false;
                    SupportDetailText.Text = inventoryCount == 0
                        ? "No approved cleanup targets were detected. Uploading diagnostics only."
                        : "Cleanup was cancelled. Uploading diagnostics only.";
                }
                else
                {
                    SupportStatusText.Text = "Recording cleanup acknowledgment";
                    SupportDetailText.Text = "Saving the accepted cleanup terms before any changes are made.";
                    // Consent is recorded with the server before the upload and before anything is
                    // changed; AcceptedAt is dereferenced on the assumption that an accepted
                    // dialog set it.
                    await client.RecordCleanupConsentAsync(new SupportCleanupConsentRequest(
                        cleanupConsent.ConsentVersion,
                        cleanupConsent.AcceptedAt!.Value,
                        cleanupConsent.ConsentText,
                        Environment.MachineName,
                        Environment.UserName,
                        inventory.Applications.Count,
                        inventory.LocalAccounts.Count,
                        inventory.Folders.Count,
                        inventory.RegistryKeys.Count), cancellationToken);
                }
            }

            SupportStatusText.Text = "Uploading diagnostics";
            // Maps an upload fraction of 0 to 1 onto 45 to 80, so 0.5 shows as 62.5. Progress<T>
            // posts back to the UI thread, which lets the handler touch controls.
            var uploadProgress = new Progress<double>(value => SupportProgress.Value = 45 + (value * 35));
            // The upload happens whether or not cleanup was accepted, and always before cleanup
            // runs.
            var receipt = await client.UploadAsync(archivePath, "diagnostics", uploadProgress, cancellationToken);
            SupportProgress.Value = 82;

            if (cleanupRequested)
            {
                SupportStatusText.Text = "Waiting for administrator approval";
                SupportDetailText.Text = "Approve the Windows prompt to run the allowlisted cleanup.";
                // Cleanup runs elevated only after a successful upload, with the same consent
                // version, time and text that were recorded. A failed result is rethrown so the
                // general catch reports it.
                var cleanup = await CleanupLaunchCoordinator.RunElevatedAsync(
                    _serverUrl,
                    session,
                    cleanupConsent!.ConsentVersion,
                    cleanupConsent.AcceptedAt!.Value,
                    cleanupConsent.ConsentText,
                    cancellationToken);
                if (!cleanup.Success) throw new InvalidOperationException(cleanup.Message);
                // Kept so the restart offer comes after the success message.
                rebootRecommended = cleanup.RebootRecommended;
                SupportDetailText.Text = cleanup.RebootRecommended
                    ? "Cleanup completed. Restart Windows to finish removing locked components."
                    : cleanup.Message;
            }
            else
            {
                // The N format specifier controls how UploadId is rendered.
                SupportDetailText.Text = $"Upload {receipt.UploadId:N} was received by Dalvobex support.";
            }

            SupportStatusText.Text = "Support upload completed";
            SupportProgress.Value = 100;
            MessageBox.Show(DialogOwner, SupportDetailText.Text, "Dalvobex support", MessageBoxButton.OK, MessageBoxImage.Information);
            // The restart question defaults to No, so pressing Enter does not reboot.
            if (rebootRecommended && MessageBox.Show(
                    DialogOwner,
                    "Restart Windows now to finish removing SRW/BELVOTO components?",
                    "Restart recommended",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                RestartWindows();
            }
        }
        catch (OperationCanceledException)
        {
            SupportStatusText.Text = "Cancelled";
            SupportDetailText.Text = "The support operation was cancelled.";
        }
        catch (Exception ex)
        {
            SupportStatusText.Text = "Support operation could not be completed";
            SupportDetailText.Text = ex.Message;
            MessageBox.Show(DialogOwner, ex.Message, "Mission Control support", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Deletes the whole folder holding the archive, not only the file; skipped when
            // collection never produced a path.
            if (!string.IsNullOrWhiteSpace(archivePath)) TryDeleteDirectory(Path.GetDirectoryName(archivePath));
            // Clearing the field makes IsBusy false again before SetRunning re-enables the
            // controls.
            _cancellation?.Dispose();
            _cancellation = null;
            SetRunning(false);
        }
    }

    /// <summary>
    /// Runs outside the shared token source with CancellationToken.None, so the close button cannot
    /// cancel it; its disabled button is what marks it busy.
    /// </summary>
    private async void CheckEncryptionButton_Click(object sender, RoutedEventArgs e)
    {
        CheckEncryptionButton.IsEnabled = false;
        EncryptionOperationPanel.Visibility = Visibility.Visible;
        EncryptionProgress.IsIndeterminate = true;
        EncryptionPhaseText.Text = "Checking Windows encryption status";
        EncryptionDetailText.Text = "Reading BitLocker, TPM, PCR7, Secure Boot, and firmware status. No settings will be changed.";
        try
        {
            EncryptionDetailText.Text = "Approve the Windows prompt to read protected BitLocker status. No settings will be changed.";
            _diskEncryptionReport = await BitLockerInspector.CaptureElevatedAsync(CancellationToken.None);
            EncryptionProgress.IsIndeterminate = false;
            EncryptionProgress.Value = 100;
            EncryptionPhaseText.Text = _diskEncryptionReport.Assessment;
            EncryptionDetailText.Text = _diskEncryptionReport.Recommendations.FirstOrDefault() ?? "The read-only check completed.";
            // The detail window opens only after a successful capture; failures show their message
            // inline instead.
            new DiskEncryptionWindow(_diskEncryptionReport) { Owner = DialogOwner }.ShowDialog();
        }
        catch (Exception ex)
        {
            EncryptionProgress.IsIndeterminate = false;
            EncryptionPhaseText.Text = "Unable to inspect";
            EncryptionDetailText.Text = ex.Message;
        }
        finally
        {
            // Stays disabled if a support or ScreenAgent run holds the token source at that
            // moment.
            CheckEncryptionButton.IsEnabled = _cancellation is null;
        }
    }

    private async void InstallScreenAgentButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag selects the profile; a missing or non-string Tag falls back to
        // "Nations".
        var targetProfile = (sender as System.Windows.Controls.Button)?.Tag as string ?? "Nations";
        await RunScreenAgentAsync(targetProfile);
    }

    /// <summary>
    /// Passing the email skips both the authorization dialog and the confirmation prompt in
    /// RunScreenAgentAsync.
    /// </summary>
    internal Task ResumeNrtcRepairAsync(string email) => RunScreenAgentAsync("NRTC", email);

    /// <summary>
    /// Derives the NRTC button label and hint from the repair checkpoint. Example: pending with a
    /// confirmed restart gives "Reinstall NRTC" and step 3.
    /// </summary>
    private void UpdateNrtcStep()
    {
        try
        {
            var pending = ScreenAgentRepairCheckpoint.Pending;
            var restarted = pending && ScreenAgentRepairCheckpoint.HasRestarted();
            (NrtcScreenAgentButton.Content, NrtcStepHint.Text) = pending
                ? restarted
                    ? ("Reinstall NRTC", "Step 3 of 3: Restart confirmed. Reinstall ScreenAgent for NRTC.")
                    : ("Restart and resume", "Step 2 of 3: ScreenAgent was removed. Restart Windows to continue.")
                : ("Repair NRTC", "Remove ScreenAgent, restart Windows, then reinstall for NRTC.");
        }
        catch (Exception ex) when (RepairRestart.IsCheckpointError(ex))
        {
            NrtcScreenAgentButton.Content = "Check status";
            NrtcStepHint.Text = "Mission Control could not verify the restart.";
        }
    }

    /// <summary>
    /// For the "NRTC" profile this is a three-step state machine. With no pending checkpoint it
    /// removes ScreenAgent; when a checkpoint is pending without a confirmed restart it only
    /// requests a restart; when a restart is confirmed it reinstalls. Any other profile installs or
    /// reapplies in one pass.
    /// </summary>
    private async Task RunScreenAgentAsync(string targetProfile, string? resumeEmail = null)
    {
        if (IsBusy) return;
        var nrtc = targetProfile == "NRTC";
        var removeForRepair = nrtc && !ScreenAgentRepairCheckpoint.Pending;
        if (nrtc)
        {
            try
            {
                // The restart branch returns without starting a session, and the button is
                // disabled for the duration of RestartAsync.
                if (!removeForRepair && !ScreenAgentRepairCheckpoint.HasRestarted())
                {
                    NrtcScreenAgentButton.IsEnabled = false;
                    try
                    {
                        await RepairRestart.RestartAsync(DialogOwner, RepairKind.Nrtc);
                        return;
                    }
                    finally
                    {
                        NrtcScreenAgentButton.IsEnabled = true;
                    }
                }
                // A user-started run asks for authorization and adopts the email it returns; on
                // the reinstall step it also calls TakeResumeEmail, discarding the result.
                if (resumeEmail is null)
                {
                    var authorization = new ScreenAgentAuthorizationWindow(SupportEmailTextBox.Text, removeForRepair) { Owner = DialogOwner };
                    if (authorization.ShowDialog() != true) return;
                    SupportEmailTextBox.Text = authorization.Email;
                    if (!removeForRepair) ScreenAgentRepairCheckpoint.TakeResumeEmail();
                }
                else if (removeForRepair)
                {
                    return;
                }
                else
                {
                    SupportEmailTextBox.Text = resumeEmail;
                }
            }
            catch (Exception ex) when (RepairRestart.IsCheckpointError(ex))
            {
                MessageBox.Show(DialogOwner, "Mission Control could not verify the restart. Contact support before trying again.", "Restart status unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Applies on every path, including an email supplied for resuming.
        if (!MailAddress.TryCreate(SupportEmailTextBox.Text, out _))
        {
            MessageBox.Show(DialogOwner, "Enter a valid email address.", "Check your details");
            return;
        }

        SetRunning(true);
        _cancellation = new CancellationTokenSource();
        var cancellationToken = _cancellation.Token;
        ScreenAgentOperationPanel.Visibility = Visibility.Visible;
        // The step label only shows for NRTC runs, so its text does not matter for other profiles.
        ScreenAgentStepText.Visibility = nrtc ? Visibility.Visible : Visibility.Collapsed;
        ScreenAgentStepText.Text = removeForRepair ? "Step 1 of 3: Remove ScreenAgent" : "Step 3 of 3: Reinstall ScreenAgent";
        ScreenAgentOperationPanel.BringIntoView();
        ScreenAgentProgress.IsIndeterminate = true;
        ScreenAgentProgress.Value = 0;
        ScreenAgentPhaseText.Text = "Preparing";
        ScreenAgentDetailText.Text = "Verifying your registered email and checking ScreenAgent.";
        try
        {
            using var client = new SupportClient(_serverUrl);
            SupportStatusText.Text = "Checking ScreenAgent";
            SupportDetailText.Text = $"Verifying your Dalvobex email and loading the approved {targetProfile} profile.";
            SupportProgress.Value = 8;
            var clientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "development";
            var session = await client.StartSessionAsync(new StartSupportSessionRequest(SupportEmailTextBox.Text, null, clientVersion), cancellationToken);
            // Installation is gated by the same AllowCleanup flag as the SRW/BELVOTO cleanup.
            if (!session.AllowCleanup) throw new InvalidOperationException("This support session does not authorize software installation.");
            var manifest = await client.GetScreenAgentManifestAsync(cancellationToken, targetProfile);
            var state = ScreenAgentScanner.Scan(manifest);
            SupportProgress.Value = 18;
            SupportStatusText.Text = "Checking NICE connectivity";
            SupportDetailText.Text = "Testing .NET Framework and required HTTPS destinations.";
            ScreenAgentPhaseText.Text = "Checking requirements";
            ScreenAgentDetailText.Text = SupportDetailText.Text;
            var connectivity = await ScreenAgentScanner.CheckConnectivityAsync(manifest, cancellationToken);
            // First throws InvalidOperationException if no item has the framework name, and the
            // general catch below reports it.
            var framework = connectivity.First(item => item.Name == ScreenAgentScanner.FrameworkName);
            if (framework.Status == "fail")
                throw new InvalidOperationException(".NET Framework 4 or newer is required by NICE ScreenAgent and was not detected. Install it before continuing.");
            // Warnings do not block; the count is only added to the Nations prompt.
            var connectivityWarnings = connectivity.Count(item => item.Status == "warning");
            var prompt = nrtc
                ? removeForRepair
                    ? "Save your work and close any client sessions. Remove ScreenAgent now?"
                    : $"Install ScreenAgent {manifest.ProductVersion} for NRTC now?"
                : BuildScreenAgentPrompt(state, manifest, connectivityWarnings);
            // The confirmation is skipped when resuming. An Unknown profile uses the warning icon,
            // and No is the default answer.
            if (resumeEmail is null && MessageBox.Show(DialogOwner, prompt,
                    "NICE CXone ScreenAgent", MessageBoxButton.YesNo,
                    state.Profile == ScreenAgentProfileKind.Unknown ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                SupportStatusText.Text = "ScreenAgent installation cancelled";
                SupportDetailText.Text = "No ScreenAgent files or settings were changed.";
                SupportProgress.Value = 0;
                ScreenAgentProgress.IsIndeterminate = false;
                ScreenAgentPhaseText.Text = "Cancelled";
                ScreenAgentDetailText.Text = SupportDetailText.Text;
                return;
            }

            SupportStatusText.Text = "Waiting for administrator approval";
            SupportDetailText.Text = "Approve the Windows prompt. The NICE installer may take several minutes.";
            ScreenAgentPhaseText.Text = "Administrator approval";
            ScreenAgentDetailText.Text = "Approve the Windows prompt to continue.";
            SupportProgress.Value = 30;
            // Each update is mirrored into both the ScreenAgent panel and the shared status area.
            // The bar is indeterminate only during the "Installation" phase, and percentages are
            // clamped, so 120 shows as 100.
            var progress = new Progress<ScreenAgentInstallProgress>(update =>
            {
                ScreenAgentPhaseText.Text = update.Phase;
                ScreenAgentDetailText.Text = update.Detail;
                ScreenAgentProgress.IsIndeterminate = update.Phase == "Installation";
                ScreenAgentProgress.Value = Math.Clamp(update.Percent, 0, 100);
                SupportStatusText.Text = $"ScreenAgent: {update.Phase}";
                SupportDetailText.Text = update.Detail;
                SupportProgress.Value = Math.Clamp(update.Percent, 0, 100);
            });
            var result = await ScreenAgentInstallCoordinator.RunElevatedAsync(
                _serverUrl,
                session,
                manifest,
                state,
                progress,
                cancellationToken,
                removeForRepair,
                removeForRepair ? SupportEmailTextBox.Text.Trim() : null);
            if (!result.Success)
                throw new InvalidOperationException(result.Message);

            SupportProgress.Value = 100;
            ScreenAgentProgress.IsIndeterminate = false;
            ScreenAgentProgress.Value = 100;
            ScreenAgentPhaseText.Text = "Complete";
            SupportStatusText.Text = "ScreenAgent is ready";
            // A removal overrides the completion labels so the panel points at step 2 instead of
            // "ready".
            if (removeForRepair)
            {
                ScreenAgentStepText.Text = "Step 2 of 3: Restart Windows";
                ScreenAgentPhaseText.Text = "Ready to restart";
                SupportStatusText.Text = "ScreenAgent removed";
            }
            // The backup path is appended only for non-NRTC runs that report one.
            SupportDetailText.Text = nrtc || result.BackupPath is null ? result.Message : $"{result.Message} Previous configuration backup: {result.BackupPath}";
            ScreenAgentDetailText.Text = removeForRepair
                ? "Select Restart and resume. After you sign back in, Mission Control will continue the reinstall."
                : SupportDetailText.Text;
            // After a removal there is no success box and no restart offer; the user continues
            // with the NRTC button, whose label the finally block refreshes.
            if (!removeForRepair)
                MessageBox.Show(DialogOwner, SupportDetailText.Text, "NICE CXone ScreenAgent", MessageBoxButton.OK, MessageBoxImage.Information);
            if (!removeForRepair && result.RebootRecommended && MessageBox.Show(
                    DialogOwner,
                    "Restart Windows now to finish the ScreenAgent configuration?",
                    "Restart recommended",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                RestartWindows();
            }
        }
        catch (OperationCanceledException)
        {
            ScreenAgentProgress.IsIndeterminate = false;
            ScreenAgentPhaseText.Text = "Cancelled";
            ScreenAgentDetailText.Text = "No further ScreenAgent work is running.";
            SupportStatusText.Text = "Cancelled";
            SupportDetailText.Text = "The ScreenAgent operation was cancelled.";
        }
        catch (Exception ex)
        {
            ScreenAgentProgress.IsIndeterminate = false;
            ScreenAgentPhaseText.Text = "Could not complete";
            ScreenAgentDetailText.Text = ex.Message;
            SupportStatusText.Text = removeForRepair ? "ScreenAgent could not be removed" : "ScreenAgent could not be installed";
            SupportDetailText.Text = ex.Message;
            MessageBox.Show(DialogOwner, ex.Message, "NICE CXone ScreenAgent", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            SetRunning(false);
            if (nrtc)
            {
                UpdateNrtcStep();
                // Scrolls to the NRTC button only when the removal left a pending checkpoint, so
                // the restart step is in view.
                if (removeForRepair && ScreenAgentRepairCheckpoint.Pending)
                    NrtcScreenAgentButton.BringIntoView();
            }
        }
    }

    /// <summary>
    /// One button serves three roles. While running it only cancels, and the running method's
    /// finally block restores the controls; otherwise it navigates home when a handler is set, or
    /// closes.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation is not null) _cancellation.Cancel();
        else if (NavigateHome is not null) NavigateHome();
        else Close();
    }

    private void SetRunning(bool running)
    {
        // Uses the same rule as UpdateUploadFields, so stopping a run re-enables the run button
        // only where the upload fields are shown.
        RunButton.IsEnabled = !running && (_page == SupportPage.Diagnostics || CleanupCheck.IsChecked == true);
        SupportEmailTextBox.IsEnabled = !running;
        EventLogsCheck.IsEnabled = GcbaCheck.IsEnabled = ScreenAgentCheck.IsEnabled = BelvotoLogsCheck.IsEnabled = InventoryCheck.IsEnabled = !running;
        CleanupCheck.IsEnabled = ConsentCheck.IsEnabled = !running;
        InstallScreenAgentButton.IsEnabled = !running;
        NrtcScreenAgentButton.IsEnabled = !running;
        CheckEncryptionButton.IsEnabled = !running;
        RepairWindowsAppButton.IsEnabled = !running;
        // The idle label depends on HostWindow, not on whether HideWorkflowSidebar was called.
        CloseButton.Content = running ? "Cancel" : HostWindow is null ? "Close" : "Home";
    }

    private void WhenIWorkButton_Click(object sender, RoutedEventArgs e)
        => new WhenIWorkConnectionWindow { Owner = DialogOwner }.ShowDialog();

    private void RepairWindowsAppButton_Click(object sender, RoutedEventArgs e)
        => OpenWindowsAppRepair();

    /// <summary>
    /// Modal, owned by DialogOwner; autoResume is passed straight to the repair window.
    /// </summary>
    internal void OpenWindowsAppRepair(bool autoResume = false)
        => new WindowsAppRepairWindow(autoResume) { Owner = DialogOwner }.ShowDialog();

    /// <summary>
    /// Builds the confirmation text from the detected profile and appends a firewall note only when
    /// some destinations returned warnings. Example: 2 warnings add "2 NICE HTTPS destination(s)
    /// could not be confirmed". The default arm covers every other profile value.
    /// </summary>
    private static string BuildScreenAgentPrompt(ScreenAgentState state, ScreenAgentInstallManifest manifest, int connectivityWarnings)
    {
        var connectivity = connectivityWarnings == 0 ? string.Empty
            : $"\n\n{connectivityWarnings} NICE HTTPS destination(s) could not be confirmed. Installation can continue, but ScreenAgent may require a firewall change.";
        return state.Profile switch
        {
            ScreenAgentProfileKind.Nrtc => $"ScreenAgent {state.InstalledVersion} is configured for NRTC. Switch it to the Nations profile?\n\nThe existing NRTC config files will be backed up in encrypted form before they are replaced.{connectivity}",
            ScreenAgentProfileKind.Nations => $"ScreenAgent is already configured for Nations. Reapply the approved Nations settings? The MSI will be skipped when version {manifest.ProductVersion} is already installed.{connectivity}",
            ScreenAgentProfileKind.Unknown => $"An existing ScreenAgent installation was found, but its profile could not be identified. Continue with the Nations profile?\n\nExisting config files will be backed up in encrypted form first.{connectivity}",
            _ => $"Install NICE CXone ScreenAgent {manifest.ProductVersion} with the Nations profile?\n\nWindows administrator approval is required.{connectivity}"
        };
    }

    /// <summary>
    /// Deletes recursively; a null or blank path, or a folder that no longer exists, does nothing.
    /// </summary>
    private static void TryDeleteDirectory(string? path)
    {
        // A locked or read-only file is left behind rather than thrown out of the finally block in
        // RunButton_Click, which would skip the rest of it and end the app.
        try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Runs shutdown.exe with /r /t 0, a restart with no delay, directly and without a console
    /// window; the app does not wait for it or close itself.
    /// </summary>
    private static void RestartWindows() => Process.Start(new ProcessStartInfo("shutdown.exe")
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        ArgumentList = { "/r", "/t", "0" }
    });
}
