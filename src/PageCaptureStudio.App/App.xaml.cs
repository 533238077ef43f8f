/*
 * Starts the application: builds the dependency container, prepares folders and branding, loads
 * settings and license, applies language and theme, and then shows the main window. The order of
 * steps matters. The container must exist before anything is resolved, and settings must be loaded
 * before their values drive language, theme, tray sound and temp cleanup. The tray icon is set up
 * before capture events are wired, and it minimizes or hides the main window during a capture
 * session. On the way out, closing the window stops any running capture, and OnExit unregisters
 * shortcuts, then disposes the tray and the container.
 */
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.App.Localization;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.App.Theming;
using PageCaptureStudio.App.ViewModels;
using PageCaptureStudio.App.Views;
using PageCaptureStudio.Capture;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Engine;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Infrastructure;
using PageCaptureStudio.Pdf;
using System.Windows;

namespace PageCaptureStudio.App;

/// <summary>
/// Entry point & composition root. Builds the DI container, loads branding + settings,
/// applies theme & localization, handles first-run, shows the tray icon, then the shell.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null if startup fails before the container is built, which is why OnExit and the
    /// handlers use null-conditional access.
    /// </summary>
    private ServiceProvider? _services;
    private TrayService? _tray;
    private MainWindow? _main;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // This handler is attached before the try block, so UI-thread exceptions raised later are
        // still caught and shown after startup has finished.
        DispatcherUnhandledException += OnUnhandledException;

        try
        {
            var services = new ServiceCollection();
            ConfigureServices(services);
            _services = services.BuildServiceProvider();

            // Ensure storage folders + branding are ready before any UI.
            var paths = _services.GetRequiredService<AppPaths>();
            paths.EnsureAppDataFolders();
            var branding = AppBranding.LoadOrDefault(paths.BrandingFilePath);
            // The branding file is written only when it is missing, so an existing file is never
            // overwritten. A failed save is ignored, and startup goes on with the values already
            // loaded.
            if (!File.Exists(paths.BrandingFilePath)) TrySafe(() => branding.Save(paths.BrandingFilePath));

            var settings = _services.GetRequiredService<ISettingsService>();
            await settings.LoadAsync();

            var license = _services.GetRequiredService<ILicenseService>();
            await license.LoadAsync();

            LocalizationManager.Instance.SetLanguage(settings.Current.LanguageCode);
            _services.GetRequiredService<ThemeManager>().Apply(settings.Current.Theme, settings.Current.AccentColorHex);

            var storage = _services.GetRequiredService<IStorageService>();
            storage.EnsureFolders();
            // This cleanup is not awaited. The age passed is at least one day: TempCleanupDays of
            // 0 or -3 becomes 1 day, while 7 stays 7 days.
            _ = storage.CleanupAbandonedTempAsync(TimeSpan.FromDays(Math.Max(1, settings.Current.TempCleanupDays)));

            _tray = _services.GetRequiredService<TrayService>();
            _tray.Initialize(branding.ProductName);
            _tray.SetSoundEnabled(settings.Current.SoundNotifications);
            // Each later settings change re-applies the sound flag, so the tray follows the user's
            // choice without a restart.
            settings.SettingsChanged += (_, _) => _tray.SetSoundEnabled(settings.Current.SoundNotifications);
            _tray.OpenRequested += RestoreMainWindow;
            _tray.ExitRequested += () => Shutdown();
            // This runs before _main is assigned, so the capture handlers must check _main when
            // they fire.
            WireTrayForCapture();

            // This runs before the main window is created, so the modal first-run dialog is the
            // only window on screen.
            if (!settings.Current.FirstRunCompleted) await RunFirstRunAsync(settings, paths, storage);

            // Not awaited, so the shell appears without waiting on the update check.
            if (settings.Current.CheckForUpdatesOnStartup) _ = CheckUpdatesQuietlyAsync();

            var shell = _services.GetRequiredService<ShellViewModel>();
            _main = new MainWindow(shell);
            MainWindow = _main;
            _main.StateChanged += OnMainStateChanged;
            // Stops a running capture while the window is still closing.
            _main.Closing += (_, _) => GracefulStop();
            // ShutdownMode is explicit (App.xaml), so closing the main window is what ends the app.
            _main.Closed += (_, _) => Shutdown();
            _main.Show();
        }
        catch (Exception ex)
        {
            // The message shows ex.ToString(), which includes the stack trace, and the process
            // then exits with code 1.
            System.Windows.MessageBox.Show($"The application failed to start:\n\n{ex}", "Startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void ConfigureServices(IServiceCollection services)
    {
        services.AddInfrastructure();
        services.AddCapture();
        services.AddPdf();

        services.AddSingleton<WorkspaceState>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IShortcutService, ShortcutService>();
        services.AddSingleton<TrayService>();
        // Resolves to the same TrayService singleton, so notifications appear through the tray
        // icon.
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<TrayService>());
        services.AddSingleton<ThemeManager>();
        services.AddSingleton<CaptureCoordinator>();
        // Transient, so each resolve gets a new engine, unlike the singletons above.
        services.AddTransient<CaptureEngine>();

        // ViewModels
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<SessionsViewModel>();
        services.AddSingleton<CaptureWizardViewModel>();
        services.AddSingleton<ReviewViewModel>();
        services.AddSingleton<ExportViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<LicenseViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<PrivacyViewModel>();
        services.AddSingleton<HelpViewModel>();
    }

    private async Task RunFirstRunAsync(ISettingsService settings, AppPaths paths, IStorageService storage)
    {
        var window = new FirstRunWindow(paths.StorageRoot);
        var ok = window.ShowDialog() == true;
        // Settings are updated even when the dialog is closed without Start. First run is then
        // marked done, and the default storage root is kept.
        await settings.UpdateAsync(s =>
        {
            s.FirstRunCompleted = true;
            s.AppVersionLastRun = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
            if (ok && !string.IsNullOrWhiteSpace(window.StorageFolder)) s.StorageRootPath = window.StorageFolder;
        });
        // Paths change only after the settings are saved, and EnsureFolders is called again
        // because the root may have changed.
        if (ok && !string.IsNullOrWhiteSpace(window.StorageFolder)) paths.SetStorageRoot(window.StorageFolder!);
        storage.EnsureFolders();
    }

    private void WireTrayForCapture()
    {
        if (_services is null) return;
        var coord = _services.GetRequiredService<CaptureCoordinator>();
        var settings = _services.GetRequiredService<ISettingsService>();

        coord.SessionStarted += _ =>
        {
            // The tray icon is shown only when MinimizeToTray is on, but the window is minimized
            // either way.
            if (settings.Current.MinimizeToTray) _tray?.ShowTrayIcon(true);
            // Out of the way, so the document is the window in front: it takes the keys and the captures show it.
            if (_main is not null) _main.WindowState = WindowState.Minimized;
        };
        // The window is restored when a session stops, whether it was minimized or hidden to the
        // tray.
        coord.SessionStopped += (_, _) =>
        {
            RestoreMainWindow();
        };
    }

    private void OnMainStateChanged(object? sender, EventArgs e)
    {
        if (_main is null || _services is null) return;
        var settings = _services.GetRequiredService<ISettingsService>();
        var coord = _services.GetRequiredService<CaptureCoordinator>();
        // The window hides only when all three conditions hold. Otherwise, minimizing leaves it on
        // the taskbar as usual.
        if (_main.WindowState == WindowState.Minimized && settings.Current.MinimizeToTray && coord.IsRunning)
        {
            _tray?.ShowTrayIcon(true);
            _main.Hide();
        }
    }

    private void RestoreMainWindow()
    {
        if (_main is null) return;
        // Show must come first, because OnMainStateChanged may have hidden the window, and setting
        // WindowState alone would not bring it back.
        _main.Show();
        _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private async Task CheckUpdatesQuietlyAsync()
    {
        try
        {
            // This is only started after the container is built. Any failure, including a failed
            // check, shows nothing to the user.
            var update = _services!.GetRequiredService<IUpdateService>();
            var result = await update.CheckAsync();
            if (result.CheckSucceeded && result.UpdateAvailable)
                _tray?.Info("Update available", $"Version {result.LatestVersion} is available.");
        }
        catch { /* never disrupts startup */ }
    }

    private void GracefulStop()
    {
        try
        {
            var coord = _services?.GetService<CaptureCoordinator>();
            // GetService returns null instead of throwing, and any error is swallowed so the
            // window can still close.
            if (coord?.IsRunning == true) coord.Stop();
        }
        catch { }
    }

    /// <summary>
    /// Last-chance handler for exceptions thrown on the UI thread. We log it
    /// and show a dialog so it's always diagnosable.
    /// </summary>
    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The log call is isolated, so a logging failure still lets the dialog appear.
        try { _services?.GetService<IAppLog>()?.Error("Unhandled UI exception.", e.Exception); } catch { }
        System.Windows.MessageBox.Show($"Something went wrong:\n\n{e.Exception.Message}",
            "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the application running after the dialog. Only the
        // message is shown, not the stack trace.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each shutdown step is isolated so one failure can't skip the rest.
        TrySafe(() => _services?.GetService<IShortcutService>()?.UnregisterAll());
        TrySafe(() => _tray?.Dispose());
        // The container is disposed last, after the services resolved from it have been used.
        TrySafe(() => _services?.Dispose());
        base.OnExit(e);
    }

    private static void TrySafe(System.Action action)
    {
        // Swallows every exception so that optional steps can never abort the caller.
        try { action(); } catch { }
    }
}
