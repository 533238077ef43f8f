using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.App.ViewModels;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.App.Services;

public sealed class NavigationService : INavigationService
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Pages are resolved when first shown: most page view models take INavigationService, so
    /// taking them here would be a constructor cycle.
    /// </summary>
    public NavigationService(IServiceProvider services) => _services = services;

    public object? CurrentPage { get; private set; }
    public event Action? CurrentPageChanged;

    public void Navigate(string key, object? parameter = null)
    {
        object page = key switch
        {
            "Home" => _services.GetRequiredService<HomeViewModel>(),
            "Sessions" => _services.GetRequiredService<SessionsViewModel>(),
            "Settings" => _services.GetRequiredService<SettingsViewModel>(),
            "License" => _services.GetRequiredService<LicenseViewModel>(),
            "About" => _services.GetRequiredService<AboutViewModel>(),
            "Privacy" => _services.GetRequiredService<PrivacyViewModel>(),
            "Help" => _services.GetRequiredService<HelpViewModel>(),
            "Wizard" => _services.GetRequiredService<CaptureWizardViewModel>(),
            "Review" => _services.GetRequiredService<ReviewViewModel>(),
            "Export" => _services.GetRequiredService<ExportViewModel>(),
            _ => throw new ArgumentException($"Unknown page '{key}'.", nameof(key)),
        };

        // Home passes the mode of the capture to set up.
        if (page is CaptureWizardViewModel wizard && parameter is CaptureMode mode) wizard.PrepareFor(mode);

        CurrentPage = page;
        CurrentPageChanged?.Invoke();
        if (page is IRefreshable refreshable) Refresh(refreshable);
    }

    /// <summary>
    /// async void so a failed refresh reaches App's unhandled-exception handler on the UI thread
    /// instead of being lost in an unobserved task.
    /// </summary>
    private static async void Refresh(IRefreshable page) => await page.RefreshAsync();
}
