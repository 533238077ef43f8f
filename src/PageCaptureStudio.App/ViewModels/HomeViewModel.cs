/*
 * Backs the home screen: RefreshAsync pulls the plan state from the license service, up to six
 * recent sessions from the session service and the first interrupted session from the recovery
 * service into bindable properties. Commands hand off to the navigation service by page name.
 * Opening a session loads it, stores it in the shared WorkspaceState as the current session, and
 * then navigates to the review page. The plan banner is also rebuilt whenever the license raises
 * Changed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

public sealed partial class HomeViewModel : ObservableObject, IRefreshable
{
    private readonly INavigationService _navigation;
    private readonly ISessionService _sessions;
    private readonly IRecoveryService _recovery;
    private readonly WorkspaceState _workspace;
    private readonly ILicenseService _license;

    public ObservableCollection<SessionSummary> RecentSessions { get; } = new();

    /// <summary>Short plan summary for the home banner ("" when Pro).</summary>
    [ObservableProperty]
    private string _planBannerText = string.Empty;

    public HomeViewModel(INavigationService navigation, ISessionService sessions,
        IRecoveryService recovery, WorkspaceState workspace, ILicenseService license)
    {
        _navigation = navigation;
        _sessions = sessions;
        _recovery = recovery;
        _workspace = workspace;
        _license = license;
        // Refresh live when activation/deactivation changes the plan.
        _license.Changed += (_, _) =>
        {
            // If there is no running Application, or the handler is already on the UI thread, the
            // plan refreshes inline. Otherwise it is queued on the dispatcher, so bound properties
            // are only set on the UI thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) RefreshPlan();
            else dispatcher.BeginInvoke(new System.Action(RefreshPlan));
        };
    }

    public string ProductName => AppBranding.Default.ProductName;
    public string Tagline => AppBranding.Default.Tagline;

    public async Task RefreshAsync()
    {
        RefreshPlan();

        // The list is emptied before the await, so stale entries are gone while loading. At most
        // the first six items are shown, in the order ListAsync returns them.
        RecentSessions.Clear();
        var sessions = await _sessions.ListAsync();
        foreach (var summary in sessions.Take(6))
            RecentSessions.Add(summary);
        // This is set after the loop, so it reflects the final count and is false for an empty
        // list.
        HasRecent = RecentSessions.Count > 0;

        // Surface recoverable (interrupted) sessions.
        var recoverable = await _recovery.FindRecoverableSessionsAsync();
        // Only the first recoverable session is offered. When none is found it is null, which
        // clears HasRecoverable.
        Recoverable = recoverable.FirstOrDefault();
        HasRecoverable = Recoverable is not null;
    }

    private void RefreshPlan()
    {
        IsFreePlan = !_license.IsPro;
        // For example, with 3 captures remaining and a limit of 10, the banner reads "Free plan ·
        // 3 of 10 screenshots left today · watermark on". For Pro it is empty.
        PlanBannerText = IsFreePlan
            ? $"Free plan · {_license.CapturesRemainingToday} of {_license.FreeDailyLimit} screenshots left today · watermark on"
            : string.Empty;
    }

    [ObservableProperty] private bool _hasRecent;
    [ObservableProperty] private SessionSummary? _recoverable;
    [ObservableProperty] private bool _hasRecoverable;
    [ObservableProperty] private bool _isFreePlan;

    [RelayCommand] private void Upgrade() => _navigation.Navigate("License");
    [RelayCommand] private void NewAutomatic() => _navigation.Navigate("Wizard", CaptureMode.Automatic);
    [RelayCommand] private void NewManual() => _navigation.Navigate("Wizard", CaptureMode.Manual);
    [RelayCommand] private void NewTimed() => _navigation.Navigate("Wizard", CaptureMode.Timed);

    [RelayCommand]
    private async Task OpenSession(SessionSummary? summary)
    {
        // A null summary, or a session that fails to load, leaves the workspace and the current
        // page unchanged.
        if (summary is null) return;
        var session = await _sessions.LoadAsync(summary.FolderPath);
        if (session is null) return;
        // The session is stored in the shared workspace before navigating, so it is already in
        // place when the review page is shown.
        _workspace.CurrentSession = session;
        _navigation.Navigate("Review");
    }

    [RelayCommand]
    private async Task Resume()
    {
        // Resume reuses OpenSession with the recovered summary, so it loads and navigates the same
        // way a recent session does.
        if (Recoverable is null) return;
        await OpenSession(Recoverable);
    }
}
