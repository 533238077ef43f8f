/*
 * Exercises the export service on sessions that CapturedSession builds on disk, then reads the
 * outputs back with PdfSharp and System.Drawing to check page counts, page sizes in points, file
 * names and their order, rotation, skipped missing files and cancellation. Each test has its own
 * TestHost, whose container supplies the session and export services. Sessions are created through
 * ISessionService, so their capture and export folders exist before any file is written. PDF sizes
 * are doubles and are rounded before they are compared.
 */
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PageCaptureStudio.Tests;

public sealed class PdfExportTests : IDisposable
{
    private readonly TestHost _host = new();
    private IPdfExportService Export => _host.Get<IPdfExportService>();

    public void Dispose() => _host.Dispose();

    /// <summary>A captured session whose pages are drawn, saved as PNG and listed by file name.</summary>
    private async Task<CaptureSession> CapturedSession(params (int W, int H, int Rotation)[] pages)
    {
        var sessions = _host.Get<ISessionService>();
        var session = await sessions.CreateAsync("Export", new CaptureSettings());
        for (int i = 0; i < pages.Length; i++)
        {
            // Page numbers are 1-based (i + 1), which matches the _0001 style of names that the
            // assertions expect.
            var path = sessions.BuildCaptureFilePath(session, i + 1, ImageFormat.Png);
            using (var bmp = TestHost.DrawPage(pages[i].W, pages[i].H, i))
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            session.Pages.Add(new CapturePage
            {
                FileName = Path.GetFileName(path), Width = pages[i].W, Height = pages[i].H, RotationDegrees = pages[i].Rotation
            });
        }
        // Order is set here, after every page is added, because export follows Order. Captured is
        // the status the cancellation test expects to find unchanged.
        session.ReindexPages();
        session.Status = SessionStatus.Captured;
        return session;
    }

    private static (int Count, (double W, double H)[] Sizes) ReadPdf(string path)
    {
        // Import mode is enough to read PageCount and each page's Width and Height in points.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return (doc.PageCount, doc.Pages.Cast<PdfPage>().Select(p => (p.Width.Point, p.Height.Point)).ToArray());
    }

    private static (int W, int H) ImageSize(string path)
    {
        // Image.FromFile keeps the file locked until the image is disposed, so the using lets the
        // host delete the folder afterwards.
        using var img = System.Drawing.Image.FromFile(path);
        return (img.Width, img.Height);
    }

    [Fact]
    public async Task Merged_pdf_holds_every_page_sized_from_its_pixels_and_marks_the_session_exported()
    {
        // Pixels map to points by a factor of 0.75 (72/96), so 192x96 becomes 144x72 and 96x192
        // becomes 72x144.
        var session = await CapturedSession((192, 96, 0), (96, 192, 0));

        var result = await Export.ExportAsync(session, new ExportSettings(), null);

        Assert.True(result.Success);
        var pdf = Assert.Single(result.Outputs);
        // The single merged PDF lands directly in the session's exports folder.
        Assert.Equal(session.ExportsPath, Path.GetDirectoryName(pdf));
        var (count, sizes) = ReadPdf(pdf);
        Assert.Equal(2, count);
        Assert.Equal((144, 72), (Math.Round(sizes[0].W), Math.Round(sizes[0].H)));
        Assert.Equal((72, 144), (Math.Round(sizes[1].W), Math.Round(sizes[1].H)));
        Assert.Equal(SessionStatus.Exported, session.Status);
        // Exactly one history entry is added, and its byte total must equal the one in the result.
        Assert.Equal(result.TotalBytes, Assert.Single(session.ExportHistory).TotalBytes);
    }

    [Fact]
    public async Task A4_with_auto_orientation_turns_wide_pages_landscape()
    {
        var session = await CapturedSession((192, 96, 0), (96, 192, 0));

        var result = await Export.ExportAsync(session,
            new ExportSettings { PageSize = PdfPageSize.A4, Orientation = PdfOrientation.Auto }, null);

        var (_, sizes) = ReadPdf(result.Outputs[0]);
        // A4 is 595.28 by 841.89 points. Auto orientation turns only the wide first page to
        // landscape, and the tall second page stays portrait.
        Assert.Equal((841.89, 595.28), (Math.Round(sizes[0].W, 2), Math.Round(sizes[0].H, 2)));
        Assert.Equal((595.28, 841.89), (Math.Round(sizes[1].W, 2), Math.Round(sizes[1].H, 2)));
    }

    [Fact]
    public async Task Separate_pdfs_are_numbered_in_page_order()
    {
        var session = await CapturedSession((192, 96, 0), (96, 192, 0));
        session.Pages[0].Order = 2; // the tall page was moved to the front
        session.Pages[1].Order = 1;

        var result = await Export.ExportAsync(session,
            new ExportSettings { Outputs = ExportOutputs.SeparatePdf, FileNameWithoutExtension = "book" }, null);

        // Numbering follows Order and not list position, so book_0001 is the tall page (72 points
        // wide) and book_0002 the wide one (144).
        Assert.Equal(new[] { "book_0001.pdf", "book_0002.pdf" }, result.Outputs.Select(Path.GetFileName));
        Assert.Equal(72, Math.Round(ReadPdf(result.Outputs[0]).Sizes[0].W));
        Assert.Equal(144, Math.Round(ReadPdf(result.Outputs[1]).Sizes[0].W));
    }

    [Fact]
    public async Task Png_and_jpeg_folders_get_the_pages_with_rotation_applied()
    {
        // The first page has a rotation of 90, so its 192x96 image must come out as 96x192 in both
        // folders. The unrotated second page keeps 192x96.
        var session = await CapturedSession((192, 96, 90), (192, 96, 0));

        var result = await Export.ExportAsync(session,
            new ExportSettings { Outputs = ExportOutputs.PngImages | ExportOutputs.JpegImages }, null);

        var png = Path.Combine(session.ExportsPath, "png");
        var jpeg = Path.Combine(session.ExportsPath, "jpeg");
        // Outputs come one format at a time, every PNG before any JPEG, and each format goes to
        // its own subfolder under the same page_NNNN names.
        Assert.Equal(new[] { Path.Combine(png, "page_0001.png"), Path.Combine(png, "page_0002.png"),
                             Path.Combine(jpeg, "page_0001.jpg"), Path.Combine(jpeg, "page_0002.jpg") }, result.Outputs);
        Assert.Equal((96, 192), ImageSize(result.Outputs[0]));
        Assert.Equal((192, 96), ImageSize(result.Outputs[1]));
        Assert.Equal((96, 192), ImageSize(result.Outputs[2]));
    }

    [Fact]
    public async Task A_missing_capture_is_skipped()
    {
        var session = await CapturedSession((120, 160, 0), (120, 160, 0), (120, 160, 0));
        // With page 2's image gone, the export still succeeds and the merged PDF holds two pages.
        // The separate PDFs and the PNGs keep the original numbers 0001 and 0003 rather than
        // closing the gap. When no file name is set, the outputs are based on "capture".
        File.Delete(Path.Combine(session.CapturesPath, session.Pages[1].FileName));

        var result = await Export.ExportAsync(session,
            new ExportSettings { Outputs = ExportOutputs.MergedPdf | ExportOutputs.SeparatePdf | ExportOutputs.PngImages }, null);

        Assert.True(result.Success);
        Assert.Equal(2, ReadPdf(result.Outputs[0]).Count);
        Assert.Equal(new[] { "capture.pdf", "capture_0001.pdf", "capture_0003.pdf", "page_0001.png", "page_0003.png" },
            result.Outputs.Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_cancelled_export_leaves_no_file_and_keeps_the_session_as_it_was()
    {
        var session = await CapturedSession((120, 160, 0));
        using var cts = new CancellationTokenSource();
        // The token is already canceled before the call starts. The export must report WasCanceled
        // without Success, leave the exports folder empty, and leave the session's status and
        // history untouched.
        cts.Cancel();

        var result = await Export.ExportAsync(session,
            new ExportSettings { Outputs = ExportOutputs.MergedPdf | ExportOutputs.SeparatePdf | ExportOutputs.PngImages },
            null, cts.Token);

        Assert.True(result.WasCanceled);
        Assert.False(result.Success);
        Assert.Empty(Directory.EnumerateFiles(session.ExportsPath, "*", SearchOption.AllDirectories));
        Assert.Equal(SessionStatus.Captured, session.Status);
        Assert.Empty(session.ExportHistory);
    }
}
