/*
 * Supplies the About page's product name, tagline and version, and a command that checks for
 * updates and turns the result into one line of text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

public sealed partial class AboutViewModel(IUpdateService updates) : ObservableObject
{
    private readonly IUpdateService _updates = updates;

    public string ProductName => AppBranding.Default.ProductName;
    public string Tagline => AppBranding.Default.Tagline;
    public string Version => typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) ?? string.Empty;

    [ObservableProperty]
    private string _updateText = string.Empty;

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        UpdateText = "Checking…";
        var result = await _updates.CheckAsync();
        // A failed check takes precedence; only a successful check is asked whether an update
        // exists.
        UpdateText = !result.CheckSucceeded ? $"Could not check for updates: {result.ErrorMessage}"
            : result.UpdateAvailable ? $"Version {result.LatestVersion} is available: {result.DownloadUrl}"
            : "You have the latest version.";
    }
}
