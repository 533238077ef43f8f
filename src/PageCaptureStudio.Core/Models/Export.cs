/*
 * Defines what an export is asked to produce, how it reports progress and how it ends.
 * ExportResult can only be built through its three factories, which keep success, cancellation and
 * failure apart.
 */
namespace PageCaptureStudio.Core.Models;

public sealed class ExportSettings
{
    /// <summary>Blank means the session's exports folder.</summary>
    public string? OutputFolder { get; set; }
    /// <summary>
    /// Flags, so one export may write several kinds, such as a merged PDF and PNG images.
    /// </summary>
    public ExportOutputs Outputs { get; set; } = ExportOutputs.MergedPdf;
    public int ImageQuality { get; set; } = 85;
    public bool CompressImages { get; set; } = true;
    public string? FileNameWithoutExtension { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public PdfPageSize PageSize { get; set; } = PdfPageSize.Auto;
    public PdfOrientation Orientation { get; set; } = PdfOrientation.Auto;
    public double MarginPoints { get; set; }
    public PdfImageFit ImageFit { get; set; } = PdfImageFit.Fit;
}

public sealed class ExportResult
{
    public bool Success { get; private init; }
    public bool WasCanceled { get; private init; }
    public string Message { get; private init; } = string.Empty;
    public IReadOnlyList<string> Outputs { get; private init; } = Array.Empty<string>();
    public long TotalBytes { get; private init; }

    public static ExportResult Ok(IReadOnlyList<string> outputs, long totalBytes)
        => new() { Success = true, Outputs = outputs, TotalBytes = totalBytes, Message = $"Exported {outputs.Count} file(s)." };
    /// <summary>
    /// Failure and cancellation both leave Success false; only WasCanceled tells them apart.
    /// </summary>
    public static ExportResult Failed(string message) => new() { Message = message };
    public static ExportResult Canceled() => new() { WasCanceled = true, Message = "Export canceled." };
}

/// <summary>
/// Current of Total steps with a status line; a Total of 0 shows as 0 on the export page's
/// progress.
/// </summary>
public sealed record ExportProgress(int Current, int Total, string Message);

/// <summary>One finished export, kept in the session's history.</summary>
public sealed class ExportRecord
{
    /// <summary>The folder the files went to.</summary>
    public string OutputPath { get; set; } = string.Empty;
    public ExportOutputs Outputs { get; set; }
    public long TotalBytes { get; set; }
}
