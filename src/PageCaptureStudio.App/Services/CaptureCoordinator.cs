using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.App.ViewModels;
using PageCaptureStudio.App.Views;
using PageCaptureStudio.Core.Engine;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.Services;

/// <summary>
/// Runs one capture session at a time: the engine, the floating controller, the global shortcuts,
/// and the events the pages follow. Its events are raised on the UI thread.
/// </summary>
public sealed class CaptureCoordinator
{
    private readonly IServiceProvider _services;
    private readonly ISettingsService _settings;
    private readonly IShortcutService _shortcuts;
    private readonly INotificationService _notifications;
    private CaptureEngine? _engine;

    public CaptureCoordinator(IServiceProvider services, ISettingsService settings,
        IShortcutService shortcuts, INotificationService notifications)
    {
        _services = services;
        _settings = settings;
        _shortcuts = shortcuts;
        _notifications = notifications;
    }

    public event Action<CaptureSession>? SessionStarted;
    public event Action<CapturePage>? PageCaptured;
    public event EventHandler? SessionStopped;

    public bool IsRunning => _engine is not null;

    /// <summary>Called on the UI thread; completes when the run ends.</summary>
    public async Task StartAsync(CaptureSession session)
    {
        // A new engine per run: it is registered transient and holds the state of one run.
        var engine = _services.GetRequiredService<CaptureEngine>();
        _engine = engine;
        var dispatcher = Application.Current.Dispatcher;
        AppSettings settings = _settings.Current;

        var controller = new CaptureControllerViewModel { ModeText = session.Settings.Mode.ToString() };
        controller.PauseAction = () => { engine.Pause(); controller.IsPaused = engine.IsPaused; };
        controller.ResumeAction = () => { engine.Resume(); controller.IsPaused = engine.IsPaused; };
        controller.CaptureNowAction = engine.CaptureNow;
        controller.SkipAction = engine.Skip;
        controller.StopAction = engine.Stop;

        // The engine raises these on its own thread; the controller and the pages live on the UI thread.
        engine.StatusChanged += text => dispatcher.InvokeAsync(() =>
        {
            controller.StatusText = text;
            controller.IsPaused = engine.IsPaused;
        });
        engine.PageCaptured += page => dispatcher.InvokeAsync(() =>
        {
            controller.PageCount++;
            PageCaptured?.Invoke(page);
        });

        var clock = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => controller.ElapsedText = $"{(int)clock.Elapsed.TotalMinutes:00}:{clock.Elapsed.Seconds:00}";
        timer.Start();

        FloatingControllerWindow? window = null;
        if (settings.ShowFloatingController)
        {
            window = new FloatingControllerWindow { DataContext = controller };
            window.PositionAwayFrom(session.Settings.Region);
            window.Show();
        }

        _shortcuts.Register(settings.ManualCaptureShortcut, engine.CaptureNow);
        _shortcuts.Register(settings.EmergencyStopShortcut, engine.Stop);
        SessionStarted?.Invoke(session);

        string reason = "The capture stopped because of an error.";
        try
        {
            reason = await engine.RunAsync(session);
        }
        finally
        {
            // Also runs when the engine throws, so the pages and the window never stay in
            // capture state.
            timer.Stop();
            _shortcuts.UnregisterAll();
            window?.Close();
            _engine = null;
            _notifications.Info("Capture finished", reason);
            SessionStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Stop() => _engine?.Stop();
}
