/*
 * Shows the app's modal dialogs: message boxes, a text prompt, a folder picker, a screen-region
 * overlay and a window picker. Each dialog blocks until it closes, and any ShowDialog result other
 * than true counts as cancel, giving null (or false for Confirm). The region overlay takes the
 * virtual-screen bounds and monitor list from the capture service, and the window picker takes its
 * list from the window service.
 */
using System.Windows;
using Microsoft.Win32;
using PageCaptureStudio.App.Views;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.Services;

public sealed class DialogService : IDialogService
{
    private readonly ICaptureService _capture;
    private readonly IWindowService _windows;

    public DialogService(ICaptureService capture, IWindowService windows)
    {
        _capture = capture;
        _windows = windows;
    }

    public void Info(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void Error(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public bool Confirm(string title, string message)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public string? Prompt(string title, string message, string initial)
    {
        var window = new PromptWindow(title, message, initial);
        return window.ShowDialog() == true ? window.ResponseText : null;
    }

    public string? PickFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (initialFolder is not null) dialog.InitialDirectory = initialFolder;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public Task<PixelRect?> SelectRegionAsync(PixelRect? initial)
    {
        // The bounds and monitor list are read each time the overlay opens, so a monitor change
        // since the last selection is picked up.
        var window = new RegionSelectionWindow(_capture.GetVirtualScreenBounds(), _capture.GetMonitors(), initial);
        // The main window is hidden while the overlay is up, so the document to select is not
        // covered by it.
        var main = Application.Current.MainWindow;
        main?.Hide();
        try
        {
            // ShowDialog blocks until the overlay closes, so the returned task is already
            // complete; the finally block brings the main window back even if the overlay throws.
            return Task.FromResult(window.ShowDialog() == true ? window.SelectedRegion : null);
        }
        finally
        {
            main?.Show();
            main?.Activate();
        }
    }

    public WindowInfo? SelectWindow()
    {
        var window = new WindowPickerWindow(_windows.GetWindows());
        return window.ShowDialog() == true ? window.SelectedWindow : null;
    }
}
