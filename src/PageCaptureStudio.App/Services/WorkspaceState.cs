/*
 * Holds the app-wide current capture session and raises a plain event each time the generated
 * property stores a new session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.App.Services;

public sealed partial class WorkspaceState : ObservableObject
{
    [ObservableProperty]
    private CaptureSession? _currentSession;

    public event EventHandler? CurrentSessionChanged;

    /// <summary>
    /// The generated setter calls this after storing a changed value, so event handlers read the
    /// new session.
    /// </summary>
    partial void OnCurrentSessionChanged(CaptureSession? value)
    {
        CurrentSessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
