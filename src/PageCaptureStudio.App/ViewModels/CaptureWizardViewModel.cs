/*
 * Collects capture-session options across numbered steps, starting from values in the app
 * settings, and turns them into a CaptureSettings object to start a session. PrepareFor resets the
 * wizard for a chosen mode. The selection commands fill the shared region and target state that
 * TestCapture, TestKey and Start read. Start needs a region, creates the session, publishes it
 * through WorkspaceState, navigates to the review page and then hands the session to the
 * CaptureCoordinator.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Licensing;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>
/// Seven-step guided wizard that configures and launches a capture session.
/// </summary>
public sealed partial class CaptureWizardViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly ISessionService _sessions;
    private readonly ISettingsService _settings;
    private readonly ICaptureService _capture;
    private readonly IKeyboardInputService _keyboard;
    private readonly IWindowService _windows;
    private readonly CaptureCoordinator _coordinator;
    private readonly INavigationService _navigation;
    private readonly WorkspaceState _workspace;

    /// <summary>
    /// Upper bound used by Next; Back uses 1 as the lower bound, so CurrentStep stays in 1..7 when
    /// only these commands change it.
    /// </summary>
    public const int LastStep = 7;

    public ObservableCollection<MonitorInfo> Monitors { get; } = new();

    #region State

    /// <summary>
    /// Changing the step raises a change notification for StepTitle, so bound headings follow Next
    /// and Back.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepTitle))]
    private int _currentStep = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutomatic))]
    [NotifyPropertyChangedFor(nameof(IsTimed))]
    [NotifyPropertyChangedFor(nameof(IsManual))]
    private CaptureMode _mode;

    [ObservableProperty] private string _sessionName = "Session";

    [ObservableProperty] private PixelRect _region;
    /// <summary>
    /// Region alone does not show whether a selection was made, so this flag gates the test, the
    /// start and the auto-fill from a window's bounds.
    /// </summary>
    [ObservableProperty] private bool _hasRegion;
    [ObservableProperty] private string _regionText = "No region selected";

    [ObservableProperty] private WindowInfo? _targetWindow;
    [ObservableProperty] private string _targetText = "No target window";

    [ObservableProperty] private NavigationKey _navigationKey;
    [ObservableProperty] private int _delayBeforeKeyMs = 150;
    [ObservableProperty] private int _delayAfterKeyMs = 600;
    [ObservableProperty] private int _maxWaitForChangeMs = 4000;
    [ObservableProperty] private int _retryAttempts = 2;
    [ObservableProperty] private bool _onlyWhenTargetActive = true;
    [ObservableProperty] private bool _clickInsideTargetFirst;

    [ObservableProperty] private int _timedIntervalMs = 2000;

    [ObservableProperty] private double _similarityThreshold = 0.985;
    [ObservableProperty] private DuplicatePolicy _duplicatePolicy;
    [ObservableProperty] private int _duplicateRetryCount = 2;
    [ObservableProperty] private int _maxPages = 1000;
    [ObservableProperty] private int _maxSessionMinutes = 60;
    [ObservableProperty] private bool _detectBlankFrames = true;
    [ObservableProperty] private bool _waitUntilStable = true;

    [ObservableProperty] private ImageFormat _imageFormat;
    [ObservableProperty] private int _jpegQuality = 90;
    [ObservableProperty] private string _fileNamePrefix = "page";

    [ObservableProperty] private string _testResult = string.Empty;
    [ObservableProperty] private string? _testPreviewPath;

    #endregion

    public CaptureWizardViewModel(
        IDialogService dialogs,
        ISessionService sessions,
        ISettingsService settings,
        ICaptureService capture,
        IKeyboardInputService keyboard,
        IWindowService windows,
        CaptureCoordinator coordinator,
        INavigationService navigation,
        WorkspaceState workspace)
    {
        _dialogs = dialogs;
        _sessions = sessions;
        _settings = settings;
        _capture = capture;
        _keyboard = keyboard;
        _windows = windows;
        _coordinator = coordinator;
        _navigation = navigation;
        _workspace = workspace;

        ApplyDefaults();
    }

    public Array Modes => Enum.GetValues(typeof(CaptureMode));
    public Array NavKeysEnum => Enum.GetValues(typeof(NavigationKey));
    public Array DuplicatePolicies => Enum.GetValues(typeof(DuplicatePolicy));
    public Array ImageFormats => Enum.GetValues(typeof(ImageFormat));

    public bool IsAutomatic => Mode == CaptureMode.Automatic;
    public bool IsTimed => Mode == CaptureMode.Timed;
    public bool IsManual => Mode == CaptureMode.Manual;

    /// <summary>
    /// Any value outside 1..7 falls back to a generic title.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        1 => "Step 1 — Choose capture mode",
        2 => "Step 2 — Choose the target",
        3 => "Step 3 — Navigation settings",
        4 => "Step 4 — End-of-document detection",
        5 => "Step 5 — Output settings",
        6 => "Step 6 — Test",
        7 => "Step 7 — Review & start",
        _ => "Capture setup",
    };

    /// <summary>
    /// ApplyDefaults sets Mode from settings, so Mode must be assigned after it. Region, target
    /// window and the values ApplyDefaults does not touch keep their earlier contents.
    /// </summary>
    public void PrepareFor(CaptureMode mode)
    {
        ApplyDefaults();
        Mode = mode;
        CurrentStep = 1;
        // The time uses dots instead of colons, so a Timed session gets a name like "Timed
        // capture" followed by the date and the hour and minute joined by a dot.
        SessionName = $"{mode} capture {DateTime.Now:yyyy-MM-dd HH.mm}";
    }

    /// <summary>
    /// Copies only a subset of defaults from the settings. For example, MaxWaitForChangeMs,
    /// SimilarityThreshold and TimedIntervalMs are not read here and keep their field values.
    /// </summary>
    private void ApplyDefaults()
    {
        AppSettings s = _settings.Current;
        Mode = s.DefaultMode;
        NavigationKey = s.DefaultNavigationKey;
        DelayBeforeKeyMs = s.DefaultDelayBeforeKeyMs;
        DelayAfterKeyMs = s.DefaultDelayAfterKeyMs;
        ImageFormat = s.DefaultImageFormat;
        JpegQuality = s.DefaultJpegQuality;
        MaxPages = s.MaxPages;

        // The monitor list is cleared and rebuilt on every call, so each PrepareFor shows the
        // monitors reported at that moment.
        Monitors.Clear();
        foreach (MonitorInfo m in _capture.GetMonitors())
        {
            Monitors.Add(m);
        }
    }

    [RelayCommand]
    private void Next()
    {
        if (CurrentStep < LastStep)
        {
            CurrentStep++;
        }
    }

    [RelayCommand]
    private void Back()
    {
        if (CurrentStep > 1)
        {
            CurrentStep--;
        }
    }

    [RelayCommand]
    private async Task SelectRegion()
    {
        // The current region is offered as the dialog's starting selection only once one exists. A
        // null or empty result leaves the region unchanged.
        PixelRect? result = await _dialogs.SelectRegionAsync(HasRegion ? Region : null);
        if (result is PixelRect rect && !rect.IsEmpty)
        {
            SetRegion(rect);
        }
    }

    [RelayCommand]
    private void SelectWindow()
    {
        WindowInfo? w = _dialogs.SelectWindow();
        if (w == null)
        {
            return;
        }

        TargetWindow = w;
        // A foreground window gets an "  • active" suffix, for example "Reader  (viewer)  •
        // active".
        TargetText = $"{w.Title}  ({w.ProcessName}){(w.IsForeground ? "  • active" : string.Empty)}";
        // The window's bounds become the region only if none was chosen yet, so an earlier
        // hand-picked region is kept.
        if (!HasRegion && !w.Bounds.IsEmpty)
        {
            SetRegion(w.Bounds);
        }
    }

    [RelayCommand]
    private void SelectMonitor(MonitorInfo? monitor)
    {
        if (monitor == null)
        {
            return;
        }

        // Unlike window selection, this always replaces the region. TargetWindow is left as it
        // was, so its handle still reaches BuildSettings.
        SetRegion(monitor.Bounds);
        TargetText = $"Full monitor: {monitor}";
    }

    private void SetRegion(PixelRect rect)
    {
        Region = rect;
        HasRegion = true;
        // For example, a 1920 by 1080 rect at the origin reads "1920 × 1080 px at (0, 0)".
        RegionText = $"{rect.Width} × {rect.Height} px at ({rect.X}, {rect.Y})";
    }

    [RelayCommand]
    private async Task TestCapture()
    {
        if (!HasRegion)
        {
            TestResult = "Select a capture region first.";
            return;
        }

        try
        {
            using ICapturedFrame frame = await _capture.CaptureRegionAsync(Region);
            // A new GUID per test gives each preview its own file. The file is not deleted here,
            // so TestPreviewPath stays valid after the frame is disposed.
            string temp = Path.Combine(Path.GetTempPath(), $"pcs_test_{Guid.NewGuid():N}.png");
            // The preview is always PNG at quality 90, whatever output format is chosen.
            await frame.SaveAsync(temp, ImageFormat.Png, 90, null);
            TestPreviewPath = temp;
            TestResult = $"Captured {frame.Width} × {frame.Height} px successfully.";
        }
        catch (Exception ex)
        {
            // Any capture or save error is shown as text instead of being thrown, and the earlier
            // preview path is left in place.
            TestResult = "Test capture failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void TestKey()
    {
        // The target is brought forward only when OnlyWhenTargetActive is set. Otherwise the key
        // goes to whichever window currently has focus.
        if (TargetWindow != null && OnlyWhenTargetActive)
        {
            _windows.ActivateWindow(TargetWindow.Handle);
        }

        _keyboard.SendNavigationKey(NavigationKey);
        TestResult = $"Sent '{NavigationKey}' to the foreground window.";
    }

    [RelayCommand]
    private async Task Start()
    {
        if (!HasRegion)
        {
            _dialogs.Error("Region required", "Please select a capture region before starting.");
            // Step 2 is the target step, where a region can be chosen.
            CurrentStep = 2;
            return;
        }

        CaptureSettings settings = BuildSettings();
        CaptureSession session = await _sessions.CreateAsync(SessionName, settings);

        // The session is stored and the view switched before capture begins, so the review page
        // can find the session while StartAsync runs.
        _workspace.CurrentSession = session;
        _navigation.Navigate("Review");

        await _coordinator.StartAsync(session);
    }

    private CaptureSettings BuildSettings()
    {
        return new CaptureSettings
        {
            Mode = Mode,
            Region = Region,
            TargetWindowHandle = TargetWindow?.Handle ?? 0,
            TargetDescription = TargetText,
            TimedIntervalMs = TimedIntervalMs,
            MinCaptureIntervalMs = _settings.Current.MinCaptureIntervalMs,
            PauseOnFocusLoss = true,
            Navigation = new NavigationSettings
            {
                Key = NavigationKey,
                DelayBeforeKeyMs = DelayBeforeKeyMs,
                DelayAfterKeyMs = DelayAfterKeyMs,
                MaxWaitForChangeMs = MaxWaitForChangeMs,
                RetryAttempts = RetryAttempts,
                OnlyWhenTargetActive = OnlyWhenTargetActive,
                ClickInsideTargetFirst = ClickInsideTargetFirst,
            },
            EndDetection = new EndDetectionSettings
            {
                SimilarityThreshold = SimilarityThreshold,
                DuplicatePolicy = DuplicatePolicy,
                DuplicateRetryCount = DuplicateRetryCount,
                MaxPages = MaxPages,
                MaxSessionMinutes = MaxSessionMinutes,
                DetectBlankFrames = DetectBlankFrames,
                WaitUntilStable = WaitUntilStable,
            },
            Output = new OutputSettings
            {
                Format = ImageFormat,
                JpegQuality = JpegQuality,
                FileNamePrefix = FileNamePrefix,
            },
        };
    }
}
