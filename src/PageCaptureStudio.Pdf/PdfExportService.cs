/*
 * Exports a capture session's pages, sorted by Order, as any mix of one merged PDF, one PDF per
 * page, PNG images and JPEG images, chosen by flags in the export settings. ExportAsync runs each
 * selected output kind in turn into one folder, then sums the written file sizes, appends an
 * export record and moves a Captured session to Exported. Every kind decodes the capture with
 * GDI+, applies its rotation and re-encodes it to an in-memory PNG or JPEG. The PDF paths then
 * place that image on a page sized from the image or from a paper size. PDFs are saved to a .tmp
 * file and moved into place afterwards, and cancellation ends the export with a Canceled result.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Core.Utilities;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ImageFormat = PageCaptureStudio.Core.Models.ImageFormat;

namespace PageCaptureStudio.Pdf;

[SupportedOSPlatform("windows")]
public sealed class PdfExportService : IPdfExportService
{
    // PdfSharp XUnit uses points (1/72") as its unit; points-per-inch constant.
    private const double PointsPerInch = 72.0;

    /// <summary>
    /// Output kinds run one after another in a fixed order: merged, separate, PNG, JPEG. Each kind
    /// reports progress starting again from 1. Exceptions other than cancellation reach the caller,
    /// and files written by earlier kinds stay on disk.
    /// </summary>
    public async Task<ExportResult> ExportAsync(
        CaptureSession session,
        ExportSettings settings,
        IProgress<ExportProgress>? progress,
        CancellationToken ct = default)
    {
        if (session.Pages.Count == 0)
            return ExportResult.Failed("There are no pages to export.");

        // A blank or whitespace folder setting falls back to the session's exports path, and the
        // folder is created before any write.
        string outputFolder = string.IsNullOrWhiteSpace(settings.OutputFolder)
            ? session.ExportsPath
            : settings.OutputFolder!;
        Directory.CreateDirectory(outputFolder);

        try
        {
            var outputs = new List<string>();

            if ((settings.Outputs & ExportOutputs.MergedPdf) != 0)
                outputs.Add(await ExportSinglePdfAsync(session, settings, outputFolder, progress, ct).ConfigureAwait(false));

            if ((settings.Outputs & ExportOutputs.SeparatePdf) != 0)
                outputs.AddRange(await ExportSeparatePdfsAsync(session, settings, outputFolder, progress, ct).ConfigureAwait(false));

            if ((settings.Outputs & ExportOutputs.PngImages) != 0)
                outputs.AddRange(await ExportImagesAsync(session, outputFolder, ImageFormat.Png, 100, progress, ct).ConfigureAwait(false));

            if ((settings.Outputs & ExportOutputs.JpegImages) != 0)
                outputs.AddRange(await ExportImagesAsync(session, outputFolder, ImageFormat.Jpeg, settings.ImageQuality, progress, ct).ConfigureAwait(false));

            long total = 0;
            // Sizes are read back from disk, and a file that has vanished or cannot be queried
            // counts as 0 bytes.
            foreach (var o in outputs) total += SafeSize(o);

            // The record stores the folder rather than the individual files. It is added even when
            // no output flag was set, in which case outputs is empty and the total is 0.
            session.ExportHistory.Add(new ExportRecord { OutputPath = outputFolder, Outputs = settings.Outputs, TotalBytes = total });
            // Only the Captured status advances; any other status is left as it is.
            if (session.Status == SessionStatus.Captured) session.Status = SessionStatus.Exported;
            return ExportResult.Ok(outputs, total);
        }
        catch (OperationCanceledException)
        {
            // Files finished before the cancel are not removed, and no export record is added.
            return ExportResult.Canceled();
        }
    }

    // --- Single merged PDF (atomic temp-then-rename) ----------------------

    private async Task<string> ExportSinglePdfAsync(
        CaptureSession session, ExportSettings settings, string folder,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        // The name is sanitized with "capture" passed as the default.
        string baseName = FileNaming.Sanitize(settings.FileNameWithoutExtension, "capture");
        // UniquePath picks a name that is not on disk yet, so earlier exports are kept; the temp
        // file is that name plus .tmp.
        string finalPath = UniquePath(folder, baseName, "pdf");
        string tempPath = finalPath + ".tmp";

        // Building, encoding and saving run on the thread pool, so Report is called from a pool
        // thread.
        await Task.Run(() =>
        {
            using var doc = NewDocument(settings);
            var ordered = session.Pages.OrderBy(p => p.Order).ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                // A cancel seen here throws before Save, so no temp file is written.
                ct.ThrowIfCancellationRequested();
                // AddPage skips pages whose capture file is missing, so the PDF can hold fewer
                // pages than the session while progress still counts every page.
                AddPage(doc, session, ordered[i], settings);
                progress?.Report(new ExportProgress(i + 1, ordered.Count, $"Adding page {i + 1} of {ordered.Count}…"));
            }

            doc.Save(tempPath);
        }, ct).ConfigureAwait(false);

        // If cancellation arrived after Save, this deletes the temp file and throws.
        PromoteTempToFinal(tempPath, finalPath, ct);
        return finalPath;
    }

    // --- Separate PDF per page --------------------------------------------

    private async Task<IReadOnlyList<string>> ExportSeparatePdfsAsync(
        CaptureSession session, ExportSettings settings, string folder,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        var results = new List<string>();
        var ordered = session.Pages.OrderBy(p => p.Order).ToList();
        string baseName = FileNaming.Sanitize(settings.FileNameWithoutExtension, "capture");

        await Task.Run(() =>
        {
            for (int i = 0; i < ordered.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // A missing capture would leave a PDF with no pages, which cannot be saved; skip it.
                if (!File.Exists(Path.Combine(session.CapturesPath, ordered[i].FileName))) continue;
                // Numbers come from the position in the sorted list, and a skipped page leaves a
                // gap. For example, if page 2 is missing, the output is name_0001.pdf followed by
                // name_0003.pdf.
                string final = UniquePath(folder, $"{baseName}_{i + 1:D4}", "pdf");
                string temp = final + ".tmp";
                using (var doc = NewDocument(settings))
                {
                    AddPage(doc, session, ordered[i], settings);
                    doc.Save(temp);
                }
                // Each file is promoted right after it is saved, so a cancel partway through
                // leaves the earlier per-page PDFs in place.
                PromoteTempToFinal(temp, final, ct);
                results.Add(final);
                // Skipped pages report no progress, so the reported count can jump.
                progress?.Report(new ExportProgress(i + 1, ordered.Count, $"Writing PDF {i + 1} of {ordered.Count}…"));
            }
        }, ct).ConfigureAwait(false);

        return results;
    }

    // --- Image export (PNG / JPEG) ----------------------------------------

    private async Task<IReadOnlyList<string>> ExportImagesAsync(
        CaptureSession session, string folder, ImageFormat format, int quality,
        IProgress<ExportProgress>? progress, CancellationToken ct)
    {
        var results = new List<string>();
        var ordered = session.Pages.OrderBy(p => p.Order).ToList();
        string ext = format == ImageFormat.Png ? "png" : "jpg";
        // Files go into a png or jpeg subfolder, while JPEG files take the .jpg extension.
        string subFolder = Path.Combine(folder, format == ImageFormat.Png ? "png" : "jpeg");
        Directory.CreateDirectory(subFolder);

        await Task.Run(() =>
        {
            for (int i = 0; i < ordered.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var page = ordered[i];
                string sourcePath = Path.Combine(session.CapturesPath, page.FileName);
                if (!File.Exists(sourcePath)) continue;

                // Names use the position i + 1 with a width of 4. FileMode.Create replaces an
                // existing file of the same name rather than making the name unique.
                string outPath = Path.Combine(subFolder, FileNaming.SequentialName("page", i + 1, 4, ext));

                // Render the page image (with rotation applied) to a byte stream then write.
                using var tmpStream = RenderPageImage(sourcePath, page.RotationDegrees, format == ImageFormat.Jpeg, quality, out _, out _);
                using var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                // RenderPageImage rewinds the stream, so CopyTo writes the whole encoded image.
                tmpStream.CopyTo(fs);

                results.Add(outPath);
                progress?.Report(new ExportProgress(i + 1, ordered.Count, $"Writing image {i + 1} of {ordered.Count}…"));
            }
        }, ct).ConfigureAwait(false);

        return results;
    }

    // --- Size estimation --------------------------------------------------

    public Task<long> EstimateOutputSizeAsync(CaptureSession session, ExportSettings settings, CancellationToken ct = default)
    {
        // Rough heuristic: sum of capture file sizes, scaled by compression factor.
        long total = 0;
        // The estimate reads every page's capture size and counts missing files as 0.
        foreach (var page in session.Pages)
        {
            string p = Path.Combine(session.CapturesPath, page.FileName);
            total += SafeSize(p);
        }
        double compressionFactor = settings.CompressImages ? 0.55 : 1.0;
        double formatOverhead = (settings.Outputs & ExportOutputs.MergedPdf) != 0 ? 1.05 : 1.0;
        // Example: captures totalling 10,000,000 bytes, with CompressImages on and MergedPdf
        // selected, give about 10,000,000 × 0.55 × 1.05 = 5,775,000. The result ignores which
        // other output kinds are selected and the JPEG quality.
        return Task.FromResult((long)(total * compressionFactor * formatOverhead));
    }

    // --- Helpers ----------------------------------------------------------

    private static PdfDocument NewDocument(ExportSettings settings)
    {
        // Null metadata becomes empty strings, and the same metadata goes into the merged PDF and
        // every per-page PDF.
        var doc = new PdfDocument();
        doc.Info.Title = settings.Title ?? string.Empty;
        doc.Info.Author = settings.Author ?? string.Empty;
        doc.Info.Subject = settings.Subject ?? string.Empty;
        doc.Info.Keywords = settings.Keywords ?? string.Empty;
        return doc;
    }

    /// <summary>Adds a single captured page to the PDF document.</summary>
    private static void AddPage(PdfDocument doc, CaptureSession session, CapturePage page, ExportSettings settings)
    {
        string imgPath = Path.Combine(session.CapturesPath, page.FileName);
        // Returning before doc.AddPage means a missing capture adds no blank page.
        if (!File.Exists(imgPath)) return;

        // With CompressImages on, the page image is embedded as JPEG at ImageQuality; otherwise it
        // is embedded as PNG. imgW and imgH are the pixel size after rotation.
        using var renderedStream = RenderPageImage(imgPath, page.RotationDegrees,
                                                    settings.CompressImages,
                                                    settings.ImageQuality,
                                                    out int imgW,
                                                    out int imgH);
        using var xImage = XImage.FromStream(renderedStream);

        var pdfPage = doc.AddPage();

        // If PageSize is Auto, size the page in points to match the image (96 DPI → 72 PDF points at same scale).
        // Otherwise use the configured paper size and orientation.
        if (settings.PageSize == PdfPageSize.Auto)
        {
            // Each pixel is treated as 1/96 inch whatever resolution the bitmap stores. Example: a
            // 1920×1080 image becomes a 1440×810 point page, which is 20×11.25 inches.
            double ptW = imgW * PointsPerInch / 96.0;
            double ptH = imgH * PointsPerInch / 96.0;
            pdfPage.Width = XUnit.FromPoint(ptW);
            pdfPage.Height = XUnit.FromPoint(ptH);

            using var gfx = XGraphics.FromPdfPage(pdfPage);
            // The image fills the whole page, so margins and the fit mode do not apply in Auto.
            gfx.DrawImage(xImage, 0, 0, ptW, ptH);
            return;
        }

        // Any size other than Letter or Legal falls back to A4.
        var (baseW, baseH) = settings.PageSize switch
        {
            PdfPageSize.A4     => A4,
            PdfPageSize.Letter => Letter,
            PdfPageSize.Legal  => Legal,
            _                  => A4
        };

        // An orientation that is neither Landscape nor Portrait follows the image: wider than tall
        // gives landscape, and a square image stays portrait.
        bool landscape = settings.Orientation switch
        {
            PdfOrientation.Landscape => true,
            PdfOrientation.Portrait  => false,
            _                        => imgW > imgH
        };

        double pageW = landscape ? baseH : baseW;
        double pageH = landscape ? baseW : baseH;

        pdfPage.Width  = XUnit.FromPoint(pageW);
        pdfPage.Height = XUnit.FromPoint(pageH);

        // Negative margins count as 0, and each side of the content box is kept at least 1 point.
        // Example: A4 portrait with 36-point margins gives a 523.28 × 769.89 box at (36, 36).
        double margin = Math.Max(0, settings.MarginPoints);
        double boxW = Math.Max(1, pageW - 2.0 * margin);
        double boxH = Math.Max(1, pageH - 2.0 * margin);

        using var gfx2 = XGraphics.FromPdfPage(pdfPage);
        var (dx, dy, dw, dh) = PlaceImage(imgW, imgH, margin, margin, boxW, boxH, settings.ImageFit);
        gfx2.DrawImage(xImage, dx, dy, dw, dh);
    }

    /// <summary>
    /// Computes destination rectangle for an image inside a content box honoring the chosen fit mode.
    /// </summary>
    internal static (double X, double Y, double W, double H) PlaceImage(
        double imgW, double imgH,
        double boxX, double boxY, double boxW, double boxH,
        PdfImageFit fit)
    {
        // Stretch fills the box exactly and ignores the image's aspect ratio.
        if (fit == PdfImageFit.Stretch)
            return (boxX, boxY, boxW, boxH);

        // Cover takes the larger ratio, so the image covers the box and overflows one side; any
        // other mode takes the smaller ratio, so the whole image fits. Example: a 1000×500 image
        // in a 500×500 box scales by 0.5 to fit (500×250, 125 down from the box top) or by 1.0 to
        // cover (1000×500, 250 left of the box).
        double scale = fit == PdfImageFit.Cover
            ? Math.Max(boxW / imgW, boxH / imgH)
            : Math.Min(boxW / imgW, boxH / imgH);

        double dw = imgW * scale;
        double dh = imgH * scale;
        // Centering gives negative offsets when the image is larger than the box, and no clip is
        // set, so covered images spill into the margins.
        double dx = boxX + (boxW - dw) / 2.0;
        double dy = boxY + (boxH - dh) / 2.0;
        return (dx, dy, dw, dh);
    }

    /// <summary>
    /// Portrait paper sizes in points: A4 is 210×297 mm, Letter is 8.5×11 inches and Legal is
    /// 8.5×14 inches.
    /// </summary>
    private static (double W, double H) A4    => (595.28, 841.89);
    private static (double W, double H) Letter => (612,   792);
    private static (double W, double H) Legal  => (612,  1008);

    // --- Image rendering (with rotation) ----------------------------------

    private static MemoryStream RenderPageImage(
        string sourcePath, int rotationDegrees, bool asJpeg, int quality,
        out int width, out int height)
    {
        // A Bitmap loaded from a path keeps the file open until it is disposed, and the using
        // releases it as soon as encoding is done.
        using var original = new Bitmap(sourcePath);
        using var rotated  = ApplyRotation(original, rotationDegrees);

        // Width and height are read after rotation, so a 90 or 270 degree turn swaps them for page
        // layout.
        width  = rotated.Width;
        height = rotated.Height;

        var ms = new MemoryStream();
        if (asJpeg)
        {
            SaveJpeg(rotated, ms, quality);
        }
        else
        {
            rotated.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        }
        // The caller owns and disposes the returned stream, which is rewound so it reads from the
        // start.
        ms.Position = 0;
        return ms;
    }

    private static Bitmap ApplyRotation(Bitmap src, int rotationDegrees)
    {
        // Example: -90 becomes ((-90 % 360) + 360) % 360 = 270, and 450 becomes 90. Angles that
        // are not multiples of 90 leave the image unrotated.
        int normalized = ((rotationDegrees % 360) + 360) % 360;
        var clone = (Bitmap)src.Clone(); // always return a clone to avoid dispose issues at call site
        switch (normalized)
        {
            case 90:  clone.RotateFlip(RotateFlipType.Rotate90FlipNone);  break;
            case 180: clone.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 270: clone.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
        }
        return clone;
    }

    private static void SaveJpeg(Bitmap bmp, Stream stream, int quality)
    {
        // Quality is clamped, so 0 becomes 1 and 150 becomes 100. First throws if no JPEG encoder
        // is installed.
        quality = Math.Clamp(quality, 1, 100);
        var codec = ImageCodecInfo.GetImageEncoders()
                                  .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var encParams = new EncoderParameters(1);
        encParams.Param[0] = new EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality, (long)quality);
        bmp.Save(stream, codec, encParams);
    }

    // --- Atomic file write helpers ----------------------------------------

    private static void PromoteTempToFinal(string tempPath, string finalPath, CancellationToken ct)
    {
        // On cancellation the temp file is removed before the throw, so no .tmp file is left
        // behind.
        if (ct.IsCancellationRequested)
        {
            TryDelete(tempPath);
            ct.ThrowIfCancellationRequested();
        }
        // The two-argument File.Move throws if the target exists, so any file already at the final
        // path is deleted first.
        if (File.Exists(finalPath))
            File.Delete(finalPath);
        File.Move(tempPath, finalPath);
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored so that the cancellation exception thrown next is the one the caller
        // sees.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string UniquePath(string folder, string baseName, string ext)
    {
        // Example: if capture.pdf and capture (1).pdf both exist, the loop returns capture
        // (2).pdf.
        string path = Path.Combine(folder, $"{baseName}.{ext}");
        int n = 1;
        while (File.Exists(path))
            path = Path.Combine(folder, $"{baseName} ({n++}).{ext}");
        return path;
    }

    private static long SafeSize(string path)
    {
        // A missing file or any error while reading the length counts as 0, so size totals never
        // fail an export.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }
}
