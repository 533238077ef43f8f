/*
 * Holds the user's app-wide preferences with their defaults; DefaultPdfImageQuality, for one,
 * seeds the export page's image quality each time it refreshes.
 */
namespace PageCaptureStudio.Core.Models;

/// <summary>User settings, stored as settings.json in the app-data folder.</summary>
public sealed class AppSettings
{
    public string LanguageCode { get; set; } = "en";
    public AppTheme Theme { get; set; } = AppTheme.System;
    public string AccentColorHex { get; set; } = "#2D6CDF";
    public bool ReducedMotion { get; set; }
    /// <summary>Blank keeps the default storage root.</summary>
    public string StorageRootPath { get; set; } = string.Empty;
    public CaptureMode DefaultMode { get; set; } = CaptureMode.Automatic;
    public NavigationKey DefaultNavigationKey { get; set; } = NavigationKey.PageDown;
    /// <summary>
    /// Delays in milliseconds around the page-turn key press; NavigationSettings uses the same 150
    /// and 600 defaults.
    /// </summary>
    public int DefaultDelayBeforeKeyMs { get; set; } = 150;
    public int DefaultDelayAfterKeyMs { get; set; } = 600;
    public ImageFormat DefaultImageFormat { get; set; } = ImageFormat.Png;
    public int DefaultJpegQuality { get; set; } = 90;
    public int DefaultPdfImageQuality { get; set; } = 85;
    /// <summary>
    /// MaxPages shares its 1000 default with EndDetectionSettings.MaxPages.
    /// </summary>
    public int MaxPages { get; set; } = 1000;
    public int MinCaptureIntervalMs { get; set; } = 500;
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowFloatingController { get; set; } = true;
    public bool SoundNotifications { get; set; } = true;
    /// <summary>
    /// Shortcut text in the form ShortcutService parses with KeyGestureConverter; text it cannot
    /// parse is logged, and no hot key is registered for it.
    /// </summary>
    public string ManualCaptureShortcut { get; set; } = "Ctrl+Shift+Space";
    public string EmergencyStopShortcut { get; set; } = "Ctrl+Shift+Escape";
    public int TempCleanupDays { get; set; } = 7;
    public bool CheckForUpdatesOnStartup { get; set; } = true;
    public bool TelemetryEnabled { get; set; }
    public bool FirstRunCompleted { get; set; }
    public string? AppVersionLastRun { get; set; }
}
