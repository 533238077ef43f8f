/*
 * Lists saved capture sessions and acts on them. RefreshAsync reloads summaries from the session
 * service into an observable collection and sets IsEmpty from the count. Open and Delete load the
 * full session from a summary's folder: Open stores it in the shared workspace state and navigates
 * to "Review", while Delete removes its files after confirmation and then refreshes. Every command
 * ignores a null summary.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

public sealed partial class SessionsViewModel(
    ISessionService sessions,
    INavigationService navigation,
    WorkspaceState workspace,
    IDialogService dialogs) : ObservableObject, IRefreshable
{
    private readonly ISessionService _sessions = sessions;
    private readonly INavigationService _navigation = navigation;
    private readonly WorkspaceState _workspace = workspace;
    private readonly IDialogService _dialogs = dialogs;

    public ObservableCollection<SessionSummary> Sessions { get; } = new();

    [ObservableProperty]
    private bool _isEmpty = true;

    public async Task RefreshAsync()
    {
        // Clearing before the await leaves the list empty while loading. IsEmpty changes only
        // after all items are added.
        Sessions.Clear();
        var items = await _sessions.ListAsync();
        foreach (var s in items)
        {
            Sessions.Add(s);
        }

        IsEmpty = Sessions.Count == 0;
    }

    [RelayCommand]
    private async Task Open(SessionSummary? summary)
    {
        if (summary is null)
        {
            return;
        }

        var session = await _sessions.LoadAsync(summary.FolderPath);
        if (session is null)
        {
            // A null load counts as unreadable metadata, and the workspace and page stay
            // unchanged.
            _dialogs.Error("Cannot open", "This session's metadata is missing or corrupted.");
            return;
        }

        _workspace.CurrentSession = session;
        _navigation.Navigate("Review");
    }

    [RelayCommand]
    private void Reveal(SessionSummary? summary)
    {
        if (summary is null || !Directory.Exists(summary.FolderPath))
        {
            return;
        }

        // The path is quoted so a folder with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{summary.FolderPath}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task Delete(SessionSummary? summary)
    {
        if (summary is null)
        {
            return;
        }

        if (!_dialogs.Confirm("Delete session", $"Delete '{summary.Name}' and all its files? This cannot be undone."))
        {
            return;
        }

        var session = await _sessions.LoadAsync(summary.FolderPath);
        // A session that cannot be loaded is not deleted, but the list still refreshes.
        if (session is not null)
        {
            await _sessions.DeleteAsync(session, deleteFiles: true);
        }

        await RefreshAsync();
    }
}
