/*
 * Exports a session as PDF or image files with progress and cancellation, and estimates the output
 * size for the same settings beforehand.
 */
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface IPdfExportService
{
    Task<ExportResult> ExportAsync(CaptureSession session, ExportSettings settings, IProgress<ExportProgress>? progress, CancellationToken ct = default);
    Task<long> EstimateOutputSizeAsync(CaptureSession session, ExportSettings settings, CancellationToken ct = default);
}
