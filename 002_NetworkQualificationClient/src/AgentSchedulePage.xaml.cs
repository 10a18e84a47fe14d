/*
 * Shows a signed-in agent's work schedule as a day or week calendar, and keeps a separate copy of
 * today's schedule that clock checks use to decide whether the agent is on shift. Sign-in posts
 * credentials and stores the returned bearer session. FetchAsync then loads one Monday-based week,
 * ApplySchedule keeps the last good copy when a refresh fails, and Render redraws from those
 * fields. A dispatcher timer re-fetches every 30 minutes while the page is loaded. The clock path
 * shares the session but tracks its own time window, freshness and retry time, and a 401/403 or an
 * expired session clears all state through ResetSession.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public partial class AgentSchedulePage : UserControl
{
    /// <summary>
    /// Stays null when the server address fails the constructor's checks; each network method
    /// checks it and returns or reports instead of sending.
    /// </summary>
    private readonly HttpClient? _http;
    private readonly Action _openDay;
    private readonly DispatcherTimer _refreshTimer = new();
    private AgentSession? _session;
    private AgentSchedule? _schedule;
    private DateTime _selected = DateTime.Today;
    /// <summary>
    /// Monday of the week held in _schedule; compared with WeekStart(_selected) to decide whether
    /// navigation needs a new fetch.
    /// </summary>
    private DateTime? _loadedWeek;
    private bool _weekView;
    private bool _busy;
    /// <summary>
    /// UTC time the next automatic refresh is due; the timer interval is derived from it rather
    /// than set to a fixed period.
    /// </summary>
    private DateTimeOffset _nextRefresh;
    /// <summary>
    /// True when the latest fetch failed but an earlier ready schedule is still being shown.
    /// </summary>
    private bool _stale;

    /// <summary>
    /// Clock-check copy of the schedule, used only while now is in [_clockScheduleStart,
    /// _clockScheduleEnd) and before _clockScheduleUntil.
    /// </summary>
    private AgentSchedule? _clockSchedule;
    private DateTimeOffset _clockScheduleStart;
    private DateTimeOffset _clockScheduleEnd;
    private DateTimeOffset _clockScheduleUntil;
    /// <summary>
    /// Earliest time RefreshClockScheduleIfNeededAsync may query again; the default value means no
    /// wait.
    /// </summary>
    private DateTimeOffset _clockRetryAfter;
    private bool _clockQuerying;
    private readonly List<ClockPreviewEvent> _clockActivity = new();
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    internal bool IsSignedIn => _session is not null && _session.ExpiresAt > DateTimeOffset.UtcNow;
    internal event Action? SessionChanged;

    public AgentSchedulePage(string serverUrl, Action openDay)
    {
        InitializeComponent();
        _openDay = openDay;
        // Loaded runs a due refresh when the page is shown again; Unloaded stops the timer so a
        // hidden page does not poll.
        Loaded += async (_, _) => await RefreshIfDueAsync();
        Unloaded += (_, _) => _refreshTimer.Stop();
        _refreshTimer.Tick += async (_, _) =>
        {
            // The timer acts as one-shot: it stops here and FetchAsync or RefreshIfDueAsync
            // re-arms it for the next due time.
            _refreshTimer.Stop();
            await RefreshIfDueAsync();
        };

        // Only an absolute https address, or plain http to a loopback host, with no user info in
        // the URI is accepted; anything else leaves _http null so no request is ever sent.
        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var server)
            && string.IsNullOrEmpty(server.UserInfo)
            && (server.Scheme == Uri.UriSchemeHttps
                 || (server.IsLoopback && server.Scheme == Uri.UriSchemeHttp)))
        {
            // With redirects off, a redirect response is returned as-is instead of being followed
            // with the Authorization header; cookies are not stored between calls.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            })
            {
                // A request exceeding the 35-second timeout throws TaskCanceledException, which
                // IsConnectionError treats as a connection failure.
                BaseAddress = server,
                Timeout = TimeSpan.FromSeconds(35),
            };
        }
    }

    internal void ShowWeek(bool weekView)
    {
        // Scroll resets only when switching between day and week, so re-selecting the same view
        // keeps the position.
        if (weekView != _weekView)
        {
            CalendarScroll.ScrollToTop();
        }

        _weekView = weekView;
        Heading.Text = weekView ? "My Week" : "My Day";
        Render();
    }

    private void SetupMode_Changed(object sender, RoutedEventArgs e)
    {
        // The checked events can fire during InitializeComponent before these named elements are
        // created, hence the null guard.
        if (CodePanel is null || PasswordLabel is null) return;
        CodePanel.Visibility = SetupMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PasswordLabel.Text = SetupMode.IsChecked == true
            ? "New password (at least 15 characters)"
            : "Password";
        // Both secret boxes are cleared on every mode switch so text typed for one mode is not
        // submitted in the other.
        CodeText.Clear();
        PasswordText.Clear();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_http is null) { StatusText.Text = "A secure server address is required."; return; }
        SetBusy(true);
        StatusText.Text = "Signing in...";
        try
        {
            var request = new AgentSignInRequest(
                EmailText.Text.Trim(),
                PasswordText.Password,
                SetupMode.IsChecked == true ? CodeText.Password.Trim() : null);
            // The password boxes are cleared before the request is awaited, so the secrets leave
            // the UI whether sign-in succeeds or fails.
            PasswordText.Clear();
            CodeText.Clear();
            using var response = await _http.PostAsJsonAsync("/api/v1/agent/sign-in", request);
            if (!response.IsSuccessStatusCode)
            {
                StatusText.Text = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "Check your email, password, or setup code.",
                    HttpStatusCode.BadRequest => "Check your email and password length.",
                    HttpStatusCode.TooManyRequests => "Too many sign-in attempts. Try again in a minute.",
                    _ => "Sign-in is unavailable. Contact Dalvobex support.",
                };
                return;
            }
            var session = await response.Content.ReadFromJsonAsync<AgentSession>();
            // A null body becomes a JsonException so the connection-error handler reports it like
            // any failed response.
            _session = session ?? throw new JsonException();
            SignInScroll.Visibility = Visibility.Collapsed;
            SchedulePanel.Visibility = Visibility.Visible;
            SignOutButton.Visibility = Visibility.Visible;
            IdentityText.Text = _session.Email + "  |  " + _session.DalvobexId;
            SessionChanged?.Invoke();
            // The first week loads while the page is still busy; SetBusy(false) in finally
            // re-enables it after that fetch finishes or fails.
            await FetchAsync();
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            StatusText.Text = "Could not sign in. Check your connection and try again.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null || _http is null) return;
        SetBusy(true);
        try
        {
            using var request = AuthorizedRequest(HttpMethod.Post, "/api/v1/agent/sign-out");
            using var response = await _http.SendAsync(request);
            // Local state is cleared whatever the server answers; only the message shows whether
            // sign-out was confirmed.
            ResetSession(response.IsSuccessStatusCode
                ? "Signed out."
                : "Signed out here. Server sign-out could not be confirmed.");
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            ResetSession("Signed out here. Server sign-out could not be confirmed.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns the page to its signed-out state: drops the token, both schedule copies and clock
    /// activity, stops the timer, and raises SessionChanged so listeners re-read IsSignedIn.
    /// </summary>
    private void ResetSession(string message)
    {
        _session = null;
        _schedule = null;
        _loadedWeek = null;
        _clockActivity.Clear();
        _clockSchedule = null;
        _clockRetryAfter = default;
        _refreshTimer.Stop();
        CalendarContent.Content = null;
        SchedulePanel.Visibility = Visibility.Collapsed;
        SignOutButton.Visibility = Visibility.Collapsed;
        SignInScroll.Visibility = Visibility.Visible;
        IdentityText.Text = "";
        StatusText.Text = message;
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// Callers must hold a session; with _session null the null-forgiving access throws
    /// NullReferenceException here.
    /// </summary>
    private HttpRequestMessage AuthorizedRequest(HttpMethod method, string path)
    {
        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _session!.Token) },
        };
    }

    private static DateTime WeekStart(DateTime date)
    {
        // DayOfWeek has Sunday = 0, so (d + 6) % 7 counts days since Monday. Sunday gives (0 + 6)
        // % 7 = 6, moving back to the previous Monday; Wednesday gives (3 + 6) % 7 = 2.
        return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    }

    private async Task FetchAsync()
    {
        if (_session is null || _http is null) return;
        if (!IsSignedIn)
        {
            ResetSession("Your session expired. Sign in again.");
            return;
        }
        var week = WeekStart(_selected);
        // Switching weeks drops the old schedule so a failed fetch cannot keep another week's
        // shifts as the last good copy.
        if (_loadedWeek != week)
        {
            _schedule = null;
        }

        _loadedWeek = week;
        _stale = false;
        if (_schedule is null)
        {
            // The loading state is drawn at once only when nothing is cached; refreshing the same
            // week keeps showing the current shifts.
            Render();
        }
        StatusText.Text = "Loading your schedule...";
        try
        {
            // Bounds use the local offset, so the request covers local Monday 00:00 up to the next
            // Monday 00:00.
            var start = new DateTimeOffset(week);
            var end = new DateTimeOffset(week.AddDays(7));
            using var request = AuthorizedRequest(HttpMethod.Get, SchedulePath(start, end));
            using var response = await _http.SendAsync(request);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                ResetSession("Your session or schedule access is no longer valid. Sign in again or contact support.");
                return;
            }
            // Other non-success codes throw HttpRequestException and fall into the unavailable
            // path below.
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<AgentSchedule>()
                ?? throw new JsonException();
            // RememberClockSchedule keeps this week for clock checks only if the current time
            // falls inside it.
            RememberClockSchedule(result, start, end);
            ApplySchedule(result);
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            // A failure becomes an 'unavailable' schedule so the status text and the stale rule
            // handle it like a server answer.
            var result = new AgentSchedule("unavailable", Array.Empty<ScheduledShift>());
            RememberClockSchedule(result, new DateTimeOffset(week), new DateTimeOffset(week.AddDays(7)));
            ApplySchedule(result);
        }
        // The next refresh is scheduled after success or failure alike; the timer is armed only
        // while the page is loaded.
        _nextRefresh = DateTimeOffset.UtcNow.Add(RefreshInterval);
        if (IsLoaded && IsSignedIn) ArmRefreshTimer();
        Render();
    }

    private void ApplySchedule(AgentSchedule result)
    {
        // Example: cached ready and new unavailable sets _stale and keeps the old shifts; every
        // other pair replaces the schedule, including not_linked after ready.
        _stale = _schedule?.Status == "ready" && result.Status == "unavailable";
        if (!_stale)
        {
            _schedule = result;
        }
    }

    private async Task RefreshIfDueAsync()
    {
        if (_session is null || _busy) return;
        if (!IsSignedIn)
        {
            ResetSession("Your session expired. Sign in again.");
            return;
        }
        if (DateTimeOffset.UtcNow >= _nextRefresh)
        {
            await ChangePeriodAsync(_selected, force: true);
        }
        else if (!_refreshTimer.IsEnabled)
        {
            // When not yet due, the timer is re-armed only if it was stopped, as after Unloaded.
            ArmRefreshTimer();
        }
    }

    private void ArmRefreshTimer()
    {
        _refreshTimer.Stop();
        var delay = _nextRefresh - DateTimeOffset.UtcNow;
        // An overdue refresh gets a 1 ms interval so it fires almost at once.
        _refreshTimer.Interval = delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(1);
        _refreshTimer.Start();
    }

    private async Task ChangePeriodAsync(DateTime date, bool force = false)
    {
        if (_busy || _session is null) return;
        // Navigation is limited to 21 days either side of the current week's Monday; further dates
        // are ignored, matching the button enablement in Render.
        if (Math.Abs((WeekStart(date) - WeekStart(DateTime.Today)).TotalDays) > 21) return;
        if (_selected.Date != date.Date) CalendarScroll.ScrollToTop();
        _selected = date;
        // Within the loaded week a day change only re-renders; force skips this to re-fetch the
        // same week.
        if (!force && _loadedWeek == WeekStart(date))
        {
            Render();
            return;
        }

        SetBusy(true);
        try { await FetchAsync(); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Steps a week in week view and a day in day view.
    /// </summary>
    private async void Previous_Click(object sender, RoutedEventArgs e)
        => await ChangePeriodAsync(_selected.AddDays(_weekView ? -7 : -1));

    private async void Next_Click(object sender, RoutedEventArgs e)
        => await ChangePeriodAsync(_selected.AddDays(_weekView ? 7 : 1));

    private async void Today_Click(object sender, RoutedEventArgs e)
        => await ChangePeriodAsync(DateTime.Today);

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ChangePeriodAsync(_selected, force: true);

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // All three areas are disabled together so no second action starts while one is awaited.
        SignInPanel.IsEnabled = SchedulePanel.IsEnabled = SignOutButton.IsEnabled = !busy;
    }

    internal void RefreshAppearance()
    {
        // Render replaces the calendar content, so the offsets are captured and restored to keep
        // the view in place.
        var vertical = CalendarScroll.VerticalOffset;
        var horizontal = CalendarScroll.HorizontalOffset;
        Render();
        CalendarScroll.ScrollToVerticalOffset(vertical);
        CalendarScroll.ScrollToHorizontalOffset(horizontal);
    }

    private void Render()
    {
        if (_session is null) return;
        // Render checks expiry itself, so an expired session is caught on navigation without a
        // network call.
        if (_session.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            ResetSession("Your session expired. Sign in again.");
            return;
        }
        var weekStart = WeekStart(_selected);
        var todayWeek = WeekStart(DateTime.Today);
        // Each button is enabled only if its next step stays within the 21-day range
        // ChangePeriodAsync enforces.
        PreviousButton.IsEnabled = WeekStart(_selected.AddDays(_weekView ? -7 : -1)) >= todayWeek.AddDays(-21);
        NextButton.IsEnabled = WeekStart(_selected.AddDays(_weekView ? 7 : 1)) <= todayWeek.AddDays(21);
        PeriodText.Text = _weekView
            ? $"{weekStart:MMM d} - {weekStart.AddDays(6):MMM d, yyyy}"
            : _selected.ToString("dddd, MMMM d");
        CalendarContent.Content = null;
        CalendarScroll.HorizontalScrollBarVisibility = _weekView
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        StatusText.Text = _schedule?.Status switch
        {
            "ready" when !_stale => "When I Work  |  " + TimeZoneInfo.Local.Id,
            "ready" => "Refresh failed. Showing the last loaded schedule.",
            "not_configured" => "When I Work is not connected on this server.",
            "not_linked" => "No unique When I Work account matches your Dalvobex ID. Contact support.",
            "unavailable" => "The schedule is unavailable. Select Refresh to try again.",
            _ => "Loading your schedule...",
        };

        if (!_weekView)
        {
            // Day view is drawn even without a ready schedule, passing null shifts so recorded
            // clock activity still shows.
            CalendarContent.Content = new DayScheduleView(
                _selected,
                _schedule?.Status == "ready" ? _schedule.Shifts : null,
                _clockActivity);
            return;
        }
        // Week view shows nothing until the schedule is ready; the status text above explains why.
        if (_schedule?.Status != "ready") return;
        // Clicking a day selects it and invokes the callback supplied to the constructor.
        CalendarContent.Content = ScheduleCalendar.BuildWeek(weekStart, _schedule.Shifts, date =>
        {
            _selected = date;
            _openDay();
        });
    }

    internal void RecordClockPreview(bool isClockIn, TimeSpan? elapsed = null)
    {
        if (!IsSignedIn) return;
        // Clock activity lives only in memory, stamped with local time; an open day view is
        // updated in place rather than rebuilt.
        _clockActivity.Add(new(DateTimeOffset.Now, isClockIn, elapsed));
        if (CalendarContent.Content is DayScheduleView view)
        {
            view.UpdateClockActivity(_clockActivity);
        }
    }

    internal ClockScheduleStatus GetClockStatus(DateTimeOffset now)
    {
        return EvaluateClockSchedule(
            _clockSchedule,
            now,
            _clockScheduleStart,
            _clockScheduleEnd,
            _clockScheduleUntil);
    }

    internal static ClockScheduleStatus EvaluateClockSchedule(
        AgentSchedule? schedule,
        DateTimeOffset now,
        DateTimeOffset start,
        DateTimeOffset end,
        DateTimeOffset freshUntil)
    {
        // A cached result that is not ready, or a now outside its window or past its freshness
        // limit, yields Unverified.
        if (schedule?.Status != "ready" || now < start || now >= end || now >= freshUntil)
        {
            return ClockScheduleStatus.Unverified;
        }

        // Shift intervals are half-open: for a shift 09:00-17:00, now = 17:00 gives OffShift.
        return schedule.Shifts.Any(shift => shift.Start <= now && now < shift.End)
            ? ClockScheduleStatus.Scheduled
            : ClockScheduleStatus.OffShift;
    }

    internal async Task RefreshClockScheduleIfNeededAsync()
    {
        var now = DateTimeOffset.Now;
        // Skips while a page action or another clock query runs, during back-off, or when the
        // cached status is already Scheduled or OffShift.
        if (_busy || _clockQuerying || now < _clockRetryAfter ||
            GetClockStatus(now) != ClockScheduleStatus.Unverified ||
            !IsSignedIn || _http is null)
        {
            return;
        }

        // The session reference is captured so a response that arrives after sign-out or a new
        // sign-in is discarded instead of written into the new state.
        var session = _session;
        var today = DateTime.Today;
        // Queries only today, from local midnight to the next midnight.
        var start = new DateTimeOffset(today);
        var end = new DateTimeOffset(today.AddDays(1));
        _clockQuerying = true;
        try
        {
            using var request = AuthorizedRequest(HttpMethod.Get, SchedulePath(start, end));
            using var response = await _http.SendAsync(request);
            if (!ReferenceEquals(session, _session)) return;
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                ResetSession("Your session or schedule access is no longer valid. Sign in again or contact support.");
                return;
            }
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<AgentSchedule>()
                ?? throw new JsonException();
            if (ReferenceEquals(session, _session))
            {
                RememberClockSchedule(result, start, end);
            }
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            if (ReferenceEquals(session, _session))
            {
                RememberClockSchedule(
                    new AgentSchedule("unavailable", Array.Empty<ScheduledShift>()),
                    start,
                    end);
            }
        }
        finally
        {
            _clockQuerying = false;
        }
    }

    private void RememberClockSchedule(
        AgentSchedule schedule,
        DateTimeOffset start,
        DateTimeOffset end)
    {
        var now = DateTimeOffset.UtcNow;
        // A result that does not cover the current time is not kept, so browsing another week
        // leaves today's clock data alone.
        if (now < start || now >= end) return;
        _clockSchedule = schedule;
        _clockScheduleStart = start;
        _clockScheduleEnd = end;
        // Each stored result counts as fresh for 30 minutes.
        _clockScheduleUntil = now.Add(RefreshInterval);
        // Back-off: none after ready (Unverified then arises only when the window or freshness
        // lapses), 2 minutes after a failure, 30 minutes for any other status.
        _clockRetryAfter = schedule.Status switch
        {
            "ready" => default,
            "unavailable" => now.AddMinutes(2),
            _ => now.Add(RefreshInterval),
        };
    }

    private static string SchedulePath(DateTimeOffset start, DateTimeOffset end)
    {
        // The round-trip 'O' format keeps the UTC offset; escaping encodes '+' and ':' so the
        // values survive in the query string.
        return "/api/v1/agent/schedule?start=" + Uri.EscapeDataString(start.ToString("O"))
            + "&end=" + Uri.EscapeDataString(end.ToString("O"));
    }

    /// <summary>
    /// Only these types are caught; anything else propagates from the async handlers.
    /// </summary>
    private static bool IsConnectionError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or JsonException or IOException;
}
