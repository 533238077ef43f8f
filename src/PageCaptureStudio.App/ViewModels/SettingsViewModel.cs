/*
 * Mirrors the stored settings in observable properties that a settings screen binds to, copying
 * them in from the settings service at construction and on refresh, and writing them all back
 * through one update callback on save. Theme, accent and language edits take effect at once
 * through the generated change hooks, but reach the store only when Save runs. A refresh reloads
 * every property from the store, so unsaved edits are discarded and the live theme and language
 * follow the reloaded values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using PageCaptureStudio.App.Localization;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.App.Theming;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>Settings screen: all user-configurable options.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IRefreshable
{
    private readonly ISettingsService _settings;
    private readonly ThemeManager _themeManager;
    private readonly IDialogService _dialogs;

    [ObservableProperty] private AppTheme _theme;
    /// <summary>
    /// The initializers here are replaced by the constructor's load; they matter only as the
    /// previous values the generated setters compare against, so a stored value equal to its
    /// initializer raises no change hook.
    /// </summary>
    [ObservableProperty] private string _accentColorHex = "#2D6CDF";
    [ObservableProperty] private string _languageCode = "en";
    [ObservableProperty] private bool _reducedMotion;
    [ObservableProperty] private string _storageRootPath = string.Empty;
    [ObservableProperty] private CaptureMode _defaultMode;
    [ObservableProperty] private NavigationKey _defaultNavigationKey;
    [ObservableProperty] private ImageFormat _defaultImageFormat;
    [ObservableProperty] private int _defaultJpegQuality;
    [ObservableProperty] private int _defaultPdfImageQuality;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _showFloatingController;
    [ObservableProperty] private bool _soundNotifications;
    [ObservableProperty] private string _manualCaptureShortcut = "Ctrl+Shift+Space";
    [ObservableProperty] private string _emergencyStopShortcut = "Ctrl+Shift+Escape";
    [ObservableProperty] private int _maxPages;
    [ObservableProperty] private int _minCaptureIntervalMs;
    [ObservableProperty] private int _tempCleanupDays;
    [ObservableProperty] private bool _checkForUpdatesOnStartup;
    [ObservableProperty] private bool _telemetryEnabled;
    /// <summary>
    /// Set only after a save completes and never cleared by this class, so the message stays shown
    /// through later edits or a refresh.
    /// </summary>
    [ObservableProperty] private string _savedMessage = string.Empty;

    /// <summary>Preset accent swatches.</summary>
    public string[] AccentSwatches { get; } = ["#2D6CDF", "#17B890", "#8A5CF6", "#E0562E", "#D6455E", "#0EA5B5", "#F59E0B"];

    /// <summary>Constructs the settings view-model.</summary>
    public SettingsViewModel(ISettingsService settings, ThemeManager themeManager, IDialogService dialogs)
    {
        _settings = settings;
        _themeManager = themeManager;
        _dialogs = dialogs;
        // Loading here already runs the theme and language hooks for any stored value that differs
        // from its initializer, so the constructor drives the theme manager and localization
        // manager before the screen is shown.
        LoadFromSettings();
    }

    /// <summary>Available theme values for a picker.</summary>
    public System.Array Themes => System.Enum.GetValues(typeof(AppTheme));

    /// <summary>Available image formats for a picker.</summary>
    public System.Array ImageFormats => System.Enum.GetValues(typeof(ImageFormat));

    /// <summary>Available navigation keys for a picker.</summary>
    public System.Array NavigationKeys => System.Enum.GetValues(typeof(NavigationKey));

    /// <summary>Available languages for a picker (code + display name).</summary>
    public IReadOnlyList<(string Code, string Name)> Languages => LocalizationManager.Instance.AvailableLanguages;

    /// <summary>
    /// Copies the same twenty values that Save writes back; a new setting has to be added to both
    /// lists or it will either never load or never persist.
    /// </summary>
    private void LoadFromSettings()
    {
        var s = _settings.Current;
        Theme = s.Theme;
        AccentColorHex = s.AccentColorHex;
        LanguageCode = s.LanguageCode;
        ReducedMotion = s.ReducedMotion;
        StorageRootPath = s.StorageRootPath;
        DefaultMode = s.DefaultMode;
        DefaultNavigationKey = s.DefaultNavigationKey;
        DefaultImageFormat = s.DefaultImageFormat;
        DefaultJpegQuality = s.DefaultJpegQuality;
        DefaultPdfImageQuality = s.DefaultPdfImageQuality;
        MinimizeToTray = s.MinimizeToTray;
        ShowFloatingController = s.ShowFloatingController;
        SoundNotifications = s.SoundNotifications;
        ManualCaptureShortcut = s.ManualCaptureShortcut;
        EmergencyStopShortcut = s.EmergencyStopShortcut;
        MaxPages = s.MaxPages;
        MinCaptureIntervalMs = s.MinCaptureIntervalMs;
        TempCleanupDays = s.TempCleanupDays;
        CheckForUpdatesOnStartup = s.CheckForUpdatesOnStartup;
        TelemetryEnabled = s.TelemetryEnabled;
    }

    /// <summary>
    /// Theme and accent changes apply live and each passes the other's current value. Loading sets
    /// Theme before AccentColorHex, so the first Apply still pairs the new theme with the field's
    /// initial accent until the next line fires again.
    /// </summary>
    partial void OnThemeChanged(AppTheme value) => _themeManager.Apply(value, AccentColorHex);
    partial void OnAccentColorHexChanged(string value) => _themeManager.Apply(Theme, value);
    /// <summary>
    /// The language switches the moment the code changes, before any save; unlike the theme, Save
    /// does not re-apply it afterwards.
    /// </summary>
    partial void OnLanguageCodeChanged(string value) => LocalizationManager.Instance.SetLanguage(value);

    [RelayCommand]
    private void PickAccent(string? hex)
    {
        // A null or blank swatch argument is ignored, leaving the current accent and the live
        // theme unchanged.
        if (!string.IsNullOrWhiteSpace(hex))
        {
            AccentColorHex = hex;
        }
    }

    [RelayCommand]
    private void BrowseStorage()
    {
        // A blank path is passed as null so the dialog chooses its own starting folder; a null
        // result is treated as a cancelled pick and leaves the stored path as it was.
        var folder = _dialogs.PickFolder("Choose storage folder", string.IsNullOrWhiteSpace(StorageRootPath) ? null : StorageRootPath);
        if (folder is not null)
        {
            StorageRootPath = folder;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // All twenty values are written in one callback to the service; if the update throws, the
        // steps below never run, so neither the re-apply nor the saved message happens.
        await _settings.UpdateAsync(s =>
        {
            s.Theme = Theme;
            s.AccentColorHex = AccentColorHex;
            s.LanguageCode = LanguageCode;
            s.ReducedMotion = ReducedMotion;
            s.StorageRootPath = StorageRootPath;
            s.DefaultMode = DefaultMode;
            s.DefaultNavigationKey = DefaultNavigationKey;
            s.DefaultImageFormat = DefaultImageFormat;
            s.DefaultJpegQuality = DefaultJpegQuality;
            s.DefaultPdfImageQuality = DefaultPdfImageQuality;
            s.MinimizeToTray = MinimizeToTray;
            s.ShowFloatingController = ShowFloatingController;
            s.SoundNotifications = SoundNotifications;
            s.ManualCaptureShortcut = ManualCaptureShortcut;
            s.EmergencyStopShortcut = EmergencyStopShortcut;
            s.MaxPages = MaxPages;
            s.MinCaptureIntervalMs = MinCaptureIntervalMs;
            s.TempCleanupDays = TempCleanupDays;
            s.CheckForUpdatesOnStartup = CheckForUpdatesOnStartup;
            s.TelemetryEnabled = TelemetryEnabled;
        });

        // Re-applies even when neither value changed since the last hook, so the displayed theme
        // matches the saved pair after every save.
        _themeManager.Apply(Theme, AccentColorHex);
        SavedMessage = "Settings saved.";
    }

    /// <summary>Reloads settings from the service (e.g. after an external change).</summary>
    public Task RefreshAsync()
    {
        // The reload is synchronous; the completed task only satisfies the asynchronous shape of
        // the refresh contract.
        LoadFromSettings();
        return Task.CompletedTask;
    }
}
