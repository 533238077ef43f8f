/*
 * Drives the export page for the open session. RefreshAsync resets the per-export options from the
 * session name and the default image quality, then re-estimates. BuildSettings copies the output
 * checkboxes and folder into that same Options object before each estimate or export, so both
 * always see the current choices. Export checks that a session is open and an output is chosen,
 * reports progress into bindable properties and saves the session after a successful export.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>Export page: turns the open session into PDF and/or image files.</summary>
public sealed partial class ExportViewModel : ObservableObject, IRefreshable
{
    private readonly WorkspaceState _workspace;
    private readonly IPdfExportService _export;
    private readonly ISessionService _sessions;
    private readonly ISettingsService _settings;
    private readonly IDialogService _dialogs;

    public ExportViewModel(WorkspaceState workspace, IPdfExportService export, ISessionService sessions,
        ISettingsService settings, IDialogService dialogs)
    {
        _workspace = workspace;
        _export = export;
        _sessions = sessions;
        _settings = settings;
        _dialogs = dialogs;
    }

    /// <summary>Edited by the page directly; Outputs and OutputFolder are set from the properties below.</summary>
    [ObservableProperty] private ExportSettings _options = new();

    /// <summary>
    /// The four output checkboxes live outside Options and RefreshAsync does not reset them, so
    /// they carry over from one session to the next.
    /// </summary>
    [ObservableProperty] private bool _mergedPdf = true;
    [ObservableProperty] private bool _separatePdf;
    [ObservableProperty] private bool _pngImages;
    [ObservableProperty] private bool _jpegImages;
    /// <summary>Blank means the session's exports folder.</summary>
    [ObservableProperty] private string _outputFolder = string.Empty;

    [ObservableProperty] private string _sessionName = string.Empty;
    [ObservableProperty] private string _estimateText = string.Empty;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _resultMessage = string.Empty;

    /// <summary>
    /// Every value of each PDF enum, for the page to list as choices.
    /// </summary>
    public Array PageSizes => Enum.GetValues(typeof(PdfPageSize));
    public Array Orientations => Enum.GetValues(typeof(PdfOrientation));
    public Array ImageFits => Enum.GetValues(typeof(PdfImageFit));

    public async Task RefreshAsync()
    {
        CaptureSession? session = _workspace.CurrentSession;
        SessionName = session?.Name ?? "No session open";
        // A fresh ExportSettings replaces whatever was edited for the previous session; file name
        // and title default to the session name, or null when no session is open.
        Options = new ExportSettings
        {
            ImageQuality = _settings.Current.DefaultPdfImageQuality,
            FileNameWithoutExtension = session?.Name,
            Title = session?.Name,
        };
        ResultMessage = string.Empty;
        ProgressText = string.Empty;
        ProgressPercent = 0;
        await Estimate();
    }

    private ExportSettings BuildSettings()
    {
        Options.OutputFolder = OutputFolder;
        // Each checked box adds its flag: for example, Merged PDF and PNG checked give MergedPdf |
        // PngImages, and with nothing checked no flag is set.
        Options.Outputs = (MergedPdf ? ExportOutputs.MergedPdf : 0) | (SeparatePdf ? ExportOutputs.SeparatePdf : 0)
            | (PngImages ? ExportOutputs.PngImages : 0) | (JpegImages ? ExportOutputs.JpegImages : 0);
        return Options;
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // Opens at the chosen folder, or at the session's exports folder when none is chosen; with
        // no session the start is null. Canceling keeps the current folder.
        string? start = string.IsNullOrWhiteSpace(OutputFolder) ? _workspace.CurrentSession?.ExportsPath : OutputFolder;
        string? folder = _dialogs.PickFolder("Choose export folder", start);
        if (folder is not null) OutputFolder = folder;
    }

    [RelayCommand]
    private async Task Estimate()
    {
        CaptureSession? session = _workspace.CurrentSession;
        if (session is null)
        {
            EstimateText = string.Empty;
            return;
        }
        // BuildSettings runs here too, so the estimate reflects the checkboxes at the moment the
        // command runs.
        long bytes = await _export.EstimateOutputSizeAsync(session, BuildSettings());
        EstimateText = $"Estimated size: {Megabytes(bytes)}";
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task Export(CancellationToken ct)
    {
        CaptureSession? session = _workspace.CurrentSession;
        if (session is null)
        {
            ResultMessage = "Open a session first.";
            return;
        }
        ExportSettings settings = BuildSettings();
        if (settings.Outputs == ExportOutputs.None)
        {
            ResultMessage = "Choose at least one output.";
            return;
        }

        ResultMessage = string.Empty;
        // Created on the UI thread, so its reports arrive there.
        var progress = new Progress<ExportProgress>(p =>
        {
            // A report with Total 0 shows 0 instead of dividing by zero; 3 of 12 gives 25.
            ProgressPercent = p.Total == 0 ? 0 : 100.0 * p.Current / p.Total;
            ProgressText = p.Message;
        });
        ExportResult result = await _export.ExportAsync(session, settings, progress, ct);
        // The export adds to the session's history and status but does not save them.
        if (result.Success) await _sessions.SaveAsync(session);

        // Names the same folder the export used: a blank setting falls back to the session's
        // exports folder.
        string folder = string.IsNullOrWhiteSpace(settings.OutputFolder) ? session.ExportsPath : settings.OutputFolder;
        ResultMessage = result.Success ? $"{result.Message} {Megabytes(result.TotalBytes)} in {folder}" : result.Message;
    }

    /// <summary>
    /// Binary megabytes with one decimal: 1,572,864 bytes shows as 1.5 MB.
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / (1024.0 * 1024.0):0.0} MB";
}
