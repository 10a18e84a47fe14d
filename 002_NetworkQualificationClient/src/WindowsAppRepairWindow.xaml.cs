namespace NetworkQualification.Client;

public sealed partial class WindowsAppRepairWindow : System.Windows.Window
{
    private enum RepairStep { Remove, Restart, Install, Complete, Unavailable }

    private bool _running;
    private RepairStep _step;

    public WindowsAppRepairWindow()
        : this(false) { }

    internal WindowsAppRepairWindow(bool autoResume)
    {
        InitializeComponent();
        RefreshStep();
        Closing += OnClosing;
        // Waits until the window is visible so the administrator prompt appears over it rather
        // than before it.
        if (autoResume) ContentRendered += ResumeAfterRender;
    }

    private async void ResumeAfterRender(object? sender, EventArgs e)
    {
        ContentRendered -= ResumeAfterRender;
        // Only continues when the restart is verified; otherwise the window just shows the current
        // step.
        if (_step == RepairStep.Install && !_running) await RunAsync(install: true);
    }

    /// <summary>
    /// The step is always recomputed from registry state, so reopening the window resumes at the
    /// right place.
    /// </summary>
    private void RefreshStep(bool complete = false, string? detail = null)
    {
        try
        {
            _step = complete ? RepairStep.Complete
                : !WindowsAppRepair.ReinstallPending ? RepairStep.Remove
                : WindowsAppRepair.HasRestarted() ? RepairStep.Install : RepairStep.Restart;
        }
        catch (Exception exception) when (RepairRestart.IsCheckpointError(exception))
        {
            // If the restart check cannot be read, the action button is hidden instead of guessing
            // a step.
            _step = RepairStep.Unavailable;
        }
        (string title, string action, string guidance) = _step switch
        {
            RepairStep.Remove => ("Step 1 of 3: Remove Windows App",
                "Remove Windows App", "Save your work and close remote sessions before you begin."),
            RepairStep.Restart => ("Step 2 of 3: Restart Windows",
                "Restart and resume", "Windows App has been removed. After you sign back in, Mission Control will continue the reinstall."),
            RepairStep.Install => ("Step 3 of 3: Reinstall Windows App",
                "Reinstall Windows App", "Restart confirmed. Approve the Windows administrator prompt to reinstall."),
            RepairStep.Complete => ("Repair complete", "", "Windows App is ready. Open it and sign in again."),
            _ => ("Repair status unavailable", "",
                "Mission Control could not verify the restart. Contact support before trying again.")
        };
        StageText.Text = title;
        ActionButton.Content = action;
        ActionButton.Visibility = action.Length > 0 ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        StatusText.Text = string.IsNullOrWhiteSpace(detail) ? guidance : guidance + "\n\n" + detail;
    }

    private async void Action_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_running) return;
        switch (_step)
        {
            case RepairStep.Remove:
                if (System.Windows.MessageBox.Show(this,
                        "Remove Windows App for all Windows users on this PC? This closes remote sessions and may remove local settings. After you restart, Mission Control will continue the reinstall. Both steps require administrator approval.",
                        "Remove Windows App", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                    await RunAsync(install: false);
                break;
            case RepairStep.Restart:
                ActionButton.IsEnabled = false;
                try { await RepairRestart.RestartAsync(this, RepairKind.WindowsApp); }
                finally { ActionButton.IsEnabled = true; }
                break;
            case RepairStep.Install:
                await RunAsync(install: true);
                break;
        }
    }

    private async Task RunAsync(bool install)
    {
        _running = true;
        ActionButton.IsEnabled = DoneButton.IsEnabled = false;
        Progress.Visibility = System.Windows.Visibility.Visible;
        StatusText.Text = "Approve the Windows administrator prompt to continue.";
        // Ignores late reports after the run ends so they cannot overwrite the final detail.
        var progress = new Progress<string>(detail => { if (_running) StatusText.Text = detail; });
        try
        {
            // Clears the flag whether this run came from auto-resume or a click, so the next
            // launch does not start the reinstall again.
            if (install) WindowsAppRepair.TakeAutoResume();
            var result = await WindowsAppRepair.RunAsync(install, progress);
            // Only a successful install marks the repair complete; a removal success moves on to
            // the Restart step through registry state.
            RefreshStep(complete: install && result.Success, result.Detail);
        }
        catch (Exception exception)
        {
            RefreshStep(detail: "Windows App repair could not complete: " + exception.Message);
        }
        finally
        {
            _running = false;
            ActionButton.IsEnabled = DoneButton.IsEnabled = true;
            Progress.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Blocks closing while the elevated script is running, so its result and log path are not
    /// lost.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) => e.Cancel = _running;
    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    private void Documentation_Click(object sender, System.Windows.RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WindowsAppRepair.DocumentationUrl)
        { UseShellExecute = true });
}
