/*
 * Holds the observable state of a capture control panel and turns its buttons into commands. The
 * CommunityToolkit generators build public properties (StatusText, PageCount and so on) from the
 * fields, and PauseCommand-style commands from the methods. Each command only forwards to a
 * delegate that the owner assigns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PageCaptureStudio.App.ViewModels;

public sealed partial class CaptureControllerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusText = "Starting…";

    [ObservableProperty]
    private int _pageCount;

    [ObservableProperty]
    private string _elapsedText = "00:00";

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isRunning = true;

    [ObservableProperty]
    private string _modeText = string.Empty;

    /// <summary>
    /// Each command calls its delegate only when it has been assigned; until then, invoking the
    /// command does nothing and raises no error.
    /// </summary>
    public Action? PauseAction { get; set; }
    public Action? ResumeAction { get; set; }
    public Action? CaptureNowAction { get; set; }
    public Action? SkipAction { get; set; }
    public Action? StopAction { get; set; }

    [RelayCommand]
    private void Pause() => PauseAction?.Invoke();

    [RelayCommand]
    private void Resume() => ResumeAction?.Invoke();

    [RelayCommand]
    private void CaptureNow() => CaptureNowAction?.Invoke();

    [RelayCommand]
    private void Skip() => SkipAction?.Invoke();

    [RelayCommand]
    private void Stop() => StopAction?.Invoke();
}
