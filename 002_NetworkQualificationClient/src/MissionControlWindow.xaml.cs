/*
 * Hosts several workflow screens inside one window: scan and quick-check MainWindows, Tools and
 * Diagnostics SupportWindows, and a shared schedule page for Day and Week. Each workflow is built
 * on first visit, its content is lifted out of its own window, and the content is cached by
 * section name for reuse. Navigate handles every radio-button section change, carries the
 * candidate email from the section being left to the one entered, and refuses to switch while any
 * workflow is busy. A stopwatch-driven clock preview in the header is available only when the
 * schedule session is signed in and a Day or Week section is showing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Threading;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public partial class MissionControlWindow : Window
{
    MainWindow? _scan, _quick;
    SupportWindow? _tools, _diagnostics;
    AgentSchedulePage? _schedule;
    readonly Stopwatch _previewClock = new();
    /// <summary>
    /// While the preview clock runs, this ticks every 250 ms so the elapsed time and schedule
    /// banner in the header stay current.
    /// </summary>
    readonly DispatcherTimer _clockTicker = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Keyed by section name; Day and Week both map to the same schedule page instance, and Home
    /// never gets an entry.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _workspaces = new();
    /// <summary>
    /// _email holds the last known candidate email so it can be handed to whichever workflow opens
    /// next.
    /// </summary>
    string _section = "Home", _email = string.Empty;
    /// <summary>
    /// Set while Navigate runs so that re-checking a radio button inside Navigate does not start a
    /// nested Navigate through Navigation_Checked.
    /// </summary>
    bool _navigating;

    public MissionControlWindow()
    {
        InitializeComponent();
        UpdateThemeButton();
        // ToString(3) gives major.minor.build; if the assembly has no version the text is just
        // "Version ".
        VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        // Clamps the designed size so the window never starts larger than the screen's work area.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        Closing += OnClosing;
        Closed += (_, _) => _clockTicker.Stop();
        _clockTicker.Tick += (_, _) => UpdateClockHeader();
        // Checking HomeNav sends start-up through the same Navigation_Checked and Navigate path as
        // a user click.
        HomeNav.IsChecked = true;
    }

    /// <summary>
    /// Workflows not yet created count as idle, so this is false until at least one of them reports
    /// busy.
    /// </summary>
    bool IsBusy => _scan?.IsBusy == true || _quick?.IsBusy == true
                   || _tools?.IsBusy == true || _diagnostics?.IsBusy == true;

    /// <summary>
    /// Defers repair resumption until the first ContentRendered; the handler unsubscribes itself so
    /// it runs only once. A pending repair found on disk takes precedence over the requested kind.
    /// Checkpoint errors become a warning dialog, while any other exception escapes the async void
    /// handler.
    /// </summary>
    internal void QueueRepairResume(RepairKind? requested)
    {
        async void ResumeOnce(object? sender, EventArgs e)
        {
            ContentRendered -= ResumeOnce;
            try
            {
                // Keep the pending-repair lookup off the UI thread.
                var (resumed, email) = await Task.Run(() => RepairRestart.TakePendingRepair(requested));
                // The window may have closed or a workflow may have become busy during the await,
                // so resumption is abandoned in either case.
                if (!IsVisible || IsBusy) return;
                RepairKind? target = resumed ?? requested;
                if (target is null) return;
                // Checking ToolsNav runs Navigate, which creates _tools on first visit, so the
                // calls below have a page to act on.
                ToolsNav.IsChecked = true;
                if (target == RepairKind.WindowsApp) _tools?.OpenWindowsAppRepair(true);
                // An Nrtc repair is resumed only when it came from the pending record and that
                // record supplied an email.
                if (resumed == RepairKind.Nrtc && email is not null && _tools is not null)
                    await _tools.ResumeNrtcRepairAsync(email);
            }
            catch (Exception exception) when (RepairRestart.IsCheckpointError(exception))
            {
                if (!IsVisible) return;
                ToolsNav.IsChecked = true;
                MessageBox.Show(this,
                    "Mission Control could not resume the repair automatically. Open the repair in Support Tools to check its status.",
                    "Repair not resumed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        ContentRendered += ResumeOnce;
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not { } app) return;
        DesktopTheme.Toggle(app.Resources);
        UpdateThemeButton();
        _schedule?.RefreshAppearance();
        UpdateClockHeader();
    }

    private void UpdateThemeButton()
    {
        var mode = DesktopTheme.IsDark ? "Switch to light mode" : "Switch to dark mode";
        ThemeButton.Content = DesktopTheme.IsDark ? "☀" : "☾";
        ThemeButton.ToolTip = mode;
        AutomationProperties.SetName(ThemeButton, mode);
    }

    /// <summary>
    /// Any tag that is not recognised, including "Home", maps to HomeNav.
    /// </summary>
    private RadioButton NavigationFor(string section) => section switch
    {
        "Scan" => ScanNav,
        "Quick" => QuickNav,
        "Tools" => ToolsNav,
        "Diagnostics" => DiagnosticsNav,
        "Day" => DayNav,
        "Week" => WeekNav,
        _ => HomeNav
    };

    private void Navigation_Checked(object sender, RoutedEventArgs e)
    {
        if (!_navigating && sender is RadioButton { Tag: string section }) Navigate(section);
    }

    private void HomeAction_Click(object sender, RoutedEventArgs e)
    {
        // Home-page buttons check the matching radio button instead of calling Navigate, so the
        // navigation bar stays in sync.
        if (sender is Button { Tag: string section }) NavigationFor(section).IsChecked = true;
    }

    private void Navigate(string section)
    {
        if (Workspace is null) return;
        _navigating = true;
        try
        {
            // Re-checking the current section's button while _navigating is true avoids recursion;
            // the finally still clears the flag after the return.
            if (IsBusy && section != _section)
            {
                NavigationFor(_section).IsChecked = true;
                MessageBox.Show(this, "Finish or cancel the current operation before changing sections.",
                    "Mission in progress");
                return;
            }

            // Reads the email from the section being left, for example one typed in Scan, so a
            // Tools page created next opens with it; a missing value keeps the stored one.
            _email = _section switch
            {
                "Scan" => _scan?.CandidateEmail ?? _email,
                "Quick" => _quick?.CandidateEmail ?? _email,
                "Tools" => _tools?.CandidateEmail ?? _email,
                "Diagnostics" => _diagnostics?.CandidateEmail ?? _email,
                _ => _email
            };
            if (!_workspaces.ContainsKey(section))
            {
                if (section is "Scan" or "Quick")
                {
                    var window = new MainWindow(section == "Quick" ? ScanMode.QuickPreshift : ScanMode.NewHire)
                    { HostWindow = this, OpenSupport = () => ToolsNav.IsChecked = true };
                    window.HideWorkflowSidebar();
                    if (section == "Quick") _quick = window;
                    else _scan = window;
                    // The workflow window itself is never shown; only its detached content is
                    // hosted here.
                    _workspaces[section] = DetachContent(window);
                }
                else if (section is "Tools" or "Diagnostics")
                {
                    var preferredPage = section == "Tools" ? SupportPage.Tools : SupportPage.Diagnostics;
                    // The server address comes from the NETWORK_TEST_SERVER environment variable
                    // when it is set, otherwise the default URL.
                    var page = new SupportWindow(Environment.GetEnvironmentVariable("NETWORK_TEST_SERVER")
                            ?? MainWindow.GetDefaultServerUrl(), _email, preferredPage)
                    { HostWindow = this, NavigateHome = () => HomeNav.IsChecked = true };
                    page.HideWorkflowSidebar();
                    if (section == "Tools") _tools = page;
                    else _diagnostics = page;
                    _workspaces[section] = DetachContent(page);
                }
                else if (section is "Day" or "Week")
                {
                    // The schedule page is built once for both Day and Week, and its
                    // SessionChanged refreshes the header on sign-in or sign-out.
                    if (_schedule is null)
                    {
                        _schedule = new AgentSchedulePage(
                            Environment.GetEnvironmentVariable("NETWORK_TEST_SERVER") ?? MainWindow.GetDefaultServerUrl(),
                            () => DayNav.IsChecked = true);
                        _schedule.SessionChanged += UpdateClockHeader;
                    }
                    _workspaces[section] = _schedule;
                }
            }
            // The candidate's identity can arrive after their workspace opens.
            if (section == "Scan" && _scan is not null)
                _scan.CandidateEmail = _email;
            if (section == "Quick" && _quick is not null)
                _quick.CandidateEmail = _email;
            if (section == "Tools" && _tools is not null)
                _tools.CandidateEmail = _email;
            if (section == "Diagnostics" && _diagnostics is not null)
                _diagnostics.CandidateEmail = _email;
            _section = section;
            HomePage.Visibility = section == "Home" ? Visibility.Visible : Visibility.Collapsed;
            // Home has no cached workspace, so the workspace collapses and its content becomes
            // null.
            Workspace.Visibility = _workspaces.ContainsKey(section) ? Visibility.Visible : Visibility.Collapsed;
            Workspace.Content = _workspaces.GetValueOrDefault(section);
            if (section is "Day" or "Week") _schedule?.ShowWeek(section == "Week");
            // The header title reuses the navigation button's own caption.
            SectionText.Text = NavigationFor(section).Content!.ToString();
            UpdateClockHeader();
        }
        finally { _navigating = false; }
    }

    private void ClockButton_Click(object sender, RoutedEventArgs e)
    {
        // The clock button does nothing unless the schedule session is signed in.
        if (_schedule?.IsSignedIn != true) return;
        if (_previewClock.IsRunning)
        {
            _previewClock.Stop();
            _clockTicker.Stop();
            // Stopping records the elapsed preview time; starting records only the start.
            _schedule.RecordClockPreview(false, _previewClock.Elapsed);
        }
        else
        {
            _previewClock.Restart();
            _clockTicker.Start();
            _schedule.RecordClockPreview(true);
            AnimateLaunch();
        }
        UpdateClockHeader();
    }

    private void UpdateClockHeader()
    {
        // After sign-out the preview is stopped and cleared so a stale time cannot reappear after
        // the next sign-in.
        if (_schedule?.IsSignedIn != true) { _clockTicker.Stop(); _previewClock.Reset(); }
        var showClock = _schedule?.IsSignedIn == true && _section is "Day" or "Week";
        ClockPanel.Visibility = showClock ? Visibility.Visible : Visibility.Collapsed;
        HeaderBrand.Visibility = showClock ? Visibility.Collapsed : Visibility.Visible;
        ClockButton.Content = _previewClock.IsRunning ? "Clock Out" : "Clock In";
        var elapsed = _previewClock.Elapsed;
        // Casting TotalHours keeps hours counting past a day; for example 25 h 3 min 7 s shows as
        // "25:03:07".
        ClockTime.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

        if (!showClock || !_previewClock.IsRunning)
        {
            HeaderBar.Background = DesktopTheme.Brush("Surface");
            ClockScheduleText.Text = "";
            return;
        }
        // Any status other than Scheduled or OffShift falls back to the warm "not verified"
        // banner.
        var (brushName, label) = _schedule!.GetClockStatus(DateTimeOffset.UtcNow) switch
        {
            ClockScheduleStatus.Scheduled => ("OnShift", "ON SCHEDULE"),
            ClockScheduleStatus.OffShift => ("Danger", "NOT SCHEDULED FOR THIS TIME"),
            _ => ("Warm", "SCHEDULE NOT VERIFIED")
        };
        HeaderBar.Background = DesktopTheme.Brush(brushName);
        ClockScheduleText.Foreground = DesktopTheme.Brush("Ink");
        // Assigns only on change, because this method runs on every 250 ms tick.
        if (ClockScheduleText.Text != label) ClockScheduleText.Text = label;
        // The refresh task is not awaited; the header update continues straight away.
        _schedule!.RefreshClockScheduleIfNeededAsync();
    }

    private void AnimateLaunch()
    {
        LaunchText.Opacity = 1;
        // The launch label stays fully visible for 1050 ms, then fades over 350 ms.
        var fade = FadeOut(TimeSpan.FromMilliseconds(1050));
        // FillBehavior.Stop restores the base opacity when the fade ends, so Completed sets it to
        // 0 explicitly.
        fade.Completed += (_, _) => LaunchText.Opacity = 0;
        LaunchText.BeginAnimation(OpacityProperty, fade);
        // The rocket motion is skipped when the system has client-area animations turned off.
        if (!SystemParameters.ClientAreaAnimation) return;

        RocketOffset.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, -48, TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.Stop
            });
        LaunchRocket.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(900)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// A 350 ms fade from 1 to 0 that starts after the given wait; because the fill stops, callers
    /// must set the final opacity themselves.
    /// </summary>
    internal static DoubleAnimation FadeOut(TimeSpan wait) =>
        new(1, 0, TimeSpan.FromMilliseconds(350)) { BeginTime = wait, FillBehavior = FillBehavior.Stop };

    /// <summary>
    /// Moves a workflow window's root element out of the window so it can be re-hosted, since an
    /// element can have only one logical parent. Merging the window's resources into it keeps that
    /// window's resource lookups resolving.
    /// </summary>
    private static FrameworkElement DetachContent(Window workflow)
    {
        var content = (FrameworkElement)workflow.Content;
        workflow.Content = null;
        content.Resources.MergedDictionaries.Add(workflow.Resources);
        return content;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing is cancelled while any workflow is busy, matching the guard in Navigate.
        if (!IsBusy) return;
        e.Cancel = true;
        MessageBox.Show(this, "Finish or cancel the current operation before closing Mission Control.",
            "Mission in progress");
    }
}
