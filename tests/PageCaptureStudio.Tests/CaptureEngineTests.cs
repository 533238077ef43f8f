using System.Drawing;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Capture;
using PageCaptureStudio.Core.Engine;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Stubs;
using Xunit;
using ImageFormat = PageCaptureStudio.Core.Models.ImageFormat;

namespace PageCaptureStudio.Tests;

[SupportedOSPlatform("windows")]
public sealed class CaptureEngineTests
{
    /// <summary>
    /// Every test page is 240 by 320 pixels, and Fast's capture region covers exactly that area at
    /// the origin.
    /// </summary>
    private const int W = 240, H = 320;
    /// <summary>
    /// Upper bound for a run; a run that hangs fails the test through WaitAsync instead of blocking
    /// it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task An_automatic_run_captures_every_page_in_order_and_ends_at_the_repeat()
    {
        var settings = Fast(CaptureMode.Automatic);
        settings.EndDetection.WaitUntilStable = true;
        settings.TargetWindowHandle = StandInDesktop.ViewerHandle;
        settings.Navigation.ClickInsideTargetFirst = true;
        settings.Output = new OutputSettings { Format = ImageFormat.Jpeg, JpegQuality = 80, FileNamePrefix = "scan" };
        using var host = Host();
        // Three distinct pages; the third key press finds page 3 again, and that repeat ends the
        // run as the end of the document.
        var (engine, session) = await StartAsync(host, settings, Page(1), Page(2), Page(3));
        var raised = new List<CapturePage>();
        // Collected in event order, so the later equality check also shows each page was raised
        // once, in the order kept.
        engine.PageCaptured += raised.Add;

        var reason = await engine.RunAsync(session).WaitAsync(Timeout);

        Assert.Contains("end of the document", reason);
        Assert.Equal(session.Pages, raised);
        var saved = await host.Get<ISessionService>().LoadAsync(session.FolderPath);
        Assert.Equal(SessionStatus.Captured, saved!.Status);
        // Prefix scan, the four default digits and the JPEG extension give scan_0001.jpg onward.
        Assert.Equal(new[] { "scan_0001.jpg", "scan_0002.jpg", "scan_0003.jpg" }, saved.Pages.Select(p => p.FileName));
        Assert.Equal(3, saved.Pages.Select(p => p.PerceptualHash).Distinct().Count());
        Assert.All(saved.Pages, p =>
        {
            Assert.Equal((W, H), (p.Width, p.Height));
            Assert.True(File.Exists(Path.Combine(saved.CapturesPath, p.FileName)));
            Assert.True(File.Exists(Path.Combine(saved.ThumbnailsPath, p.ThumbnailFileName!)));
        });
        Assert.Equal(saved.Pages[0].ThumbnailFileName, saved.SessionThumbnailFileName);
    }

    /// <summary>Slides of one layout; a 9 × 8 difference hash gave slides 2 and 3 one value.</summary>
    [Fact]
    public async Task An_automatic_run_tells_apart_slides_of_one_layout()
    {
        string[][] text =
        {
            new[] { "Slide 1", "sales review review data", "price test plan risk", "scope time data cost" },
            new[] { "Slide 2", "goal user review time", "market time scope build", "risk review build plan" },
            new[] { "Slide 3", "build data ship risk", "sales data cost plan", "review time goal sales" },
            new[] { "Slide 4", "user test sales user", "team review review team", "test price market data" },
        };
        var slides = text.Select(Slide).ToArray();
        var settings = Fast(CaptureMode.Automatic);
        // The slides are 320 by 240, so the region is set to match instead of Fast's portrait
        // default.
        settings.Region = new PixelRect(0, 0, 320, 240);
        using var host = Host();
        var (engine, session) = await StartAsync(host, settings, slides);

        Assert.Contains("end of the document", await engine.RunAsync(session).WaitAsync(Timeout));
        // ABCD means four pages, each matching exactly one slide's hash, in slide order.
        Assert.Equal("ABCD", Pattern(session, ('A', slides[0]), ('B', slides[1]), ('C', slides[2]), ('D', slides[3])));
    }

    [Fact]
    public async Task The_free_plan_saves_watermarked_pages_and_ends_after_the_tenth_capture_of_the_day()
    {
        using var page = Page(1);
        using var host = Host();
        var (engine, session) = await StartAsync(host, Fast(CaptureMode.Automatic), page, Page(2), Page(3));
        var license = host.Get<ILicenseService>();
        // Nine captures are used up first, so the run's first page is the tenth of the day and its
        // next attempt is refused.
        for (int i = 0; i < 9; i++) Assert.True(license.TryConsumeCapture(out _));

        var reason = await engine.RunAsync(session).WaitAsync(Timeout);

        Assert.False(license.TryConsumeCapture(out var refusal));
        Assert.Equal(refusal, reason);
        Assert.Single(session.Pages);
        // Compares every saved pixel with the source page; the saved image must equal the capture
        // except where the watermark was drawn.
        using var image = new Bitmap(Path.Combine(session.CapturesPath, session.Pages[0].FileName));
        var changed = new List<Point>();
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (image.GetPixel(x, y) != page.GetPixel(x, y)) changed.Add(new Point(x, y));
        // The text sits in the bottom corner; the rest of the page is saved as captured.
        Assert.NotEmpty(changed);
        // H / 2 is 160, so every changed pixel lies in the lower half.
        Assert.All(changed, p => Assert.True(p.Y > H / 2, $"pixel {p} changed"));
    }

    [Fact]
    public async Task A_timed_run_on_an_unchanging_page_waits_at_least_the_minimum_interval_and_ends_at_max_pages()
    {
        var settings = Fast(CaptureMode.Timed);
        // The 20 ms interval is shorter than the 150 ms minimum, so the minimum sets the pace.
        settings.TimedIntervalMs = 20;
        settings.MinCaptureIntervalMs = 150;
        settings.EndDetection.MaxPages = 3;
        using var host = Host();
        // A single page never changes and the timed run keeps capturing it, so only the page limit
        // stops the run.
        var (engine, session) = await StartAsync(host, settings, Page(1));

        var reason = await engine.RunAsync(session).WaitAsync(Timeout);

        Assert.Equal("Reached the page limit (3).", reason);
        Assert.Equal(3, session.Pages.Count);
        for (int i = 1; i < 3; i++)
            Assert.True(session.Pages[i].CapturedUtc - session.Pages[i - 1].CapturedUtc >= TimeSpan.FromMilliseconds(140));
    }

    [Fact]
    public async Task A_manual_run_captures_each_capture_now_even_of_one_page_and_ends_on_stop()
    {
        using var host = Host();
        var (engine, session) = await StartAsync(host, Fast(CaptureMode.Manual), Page(1), Page(2), Page(3));
        var desktop = host.Get<StandInDesktop>();
        var waiting = new SemaphoreSlim(0);
        // The engine reports this status each time it is ready for the next Capture now, so each
        // release marks one wait point.
        engine.StatusChanged += text => { if (text.StartsWith("Waiting for Capture now")) waiting.Release(); };

        var run = engine.RunAsync(session);
        // Waiting once before any Capture now shows that a manual run takes nothing on its own.
        Assert.True(await waiting.WaitAsync(Timeout));
        Assert.Empty(session.Pages);
        engine.CaptureNow();
        Assert.True(await waiting.WaitAsync(Timeout));
        // The same page is captured again and kept, so a repeated page does not end a manual run.
        engine.CaptureNow();
        Assert.True(await waiting.WaitAsync(Timeout));
        engine.Stop();

        Assert.Equal("Stopped.", await run.WaitAsync(Timeout));
        Assert.Equal(2, session.Pages.Count);
        Assert.Equal(0, desktop.CurrentPage); // the run itself pressed no key
        var saved = await host.Get<ISessionService>().LoadAsync(session.FolderPath);
        Assert.Equal(SessionStatus.Captured, saved!.Status);
        Assert.Equal(2, saved.Pages.Count);
    }

    [Theory]
    [InlineData(true, "AB")]
    [InlineData(false, "A_B")]
    public async Task A_blank_page_is_left_out_only_when_blank_frames_are_detected(bool detectBlank, string expected)
    {
        var settings = Fast(CaptureMode.Automatic);
        settings.EndDetection.DetectBlankFrames = detectBlank;
        var blank = new Bitmap(W, H);
        using (var g = Graphics.FromImage(blank)) g.Clear(Color.White);
        using var host = Host();
        var (engine, session) = await StartAsync(host, settings, Page(1), blank, Page(2));

        await engine.RunAsync(session).WaitAsync(Timeout);

        // With detection, the blank frame is dropped and the run moves on to B; without it, the
        // blank is kept as its own page.
        Assert.Equal(expected, Pattern(session, ('A', Page(1)), ('_', blank), ('B', Page(2))));
    }

    /// <summary>The viewer shows page A twice (the key did not take), then B, then stays on B.</summary>
    [Theory]
    [InlineData(DuplicatePolicy.EndSession, 0, 3, "A", "end of the document")]
    [InlineData(DuplicatePolicy.EndSession, 1, 3, "AB", "end of the document")]
    [InlineData(DuplicatePolicy.Skip, 0, 2, "AB", "page limit")]
    [InlineData(DuplicatePolicy.Keep, 0, 3, "AAB", "page limit")]
    public async Task A_repeated_page_follows_the_duplicate_policy_after_the_retries(DuplicatePolicy policy, int retries, int maxPages, string expected, string reasonPart)
    {
        var settings = Fast(CaptureMode.Automatic);
        settings.EndDetection.DuplicatePolicy = policy;
        settings.EndDetection.DuplicateRetryCount = retries;
        // Each row's page limit is chosen so that the limit, not B's repeat, ends the Skip and
        // Keep runs.
        settings.EndDetection.MaxPages = maxPages;
        using var host = Host();
        var (engine, session) = await StartAsync(host, settings, Page(1), Page(1), Page(2));

        // Row by row: EndSession with no retry ends at the second A; with one retry it presses
        // again, reaches B, and B's repeat ends the run. Skip drops the second A and stops at two
        // pages; Keep saves A twice and stops at three.
        var reason = await engine.RunAsync(session).WaitAsync(Timeout);

        Assert.Contains(reasonPart, reason);
        Assert.Equal(expected, Pattern(session, ('A', Page(1)), ('B', Page(2))));
    }

    [Fact]
    public async Task Pause_holds_captures_and_keys_until_resume()
    {
        using var host = Host();
        var (engine, session) = await StartAsync(host, Fast(CaptureMode.Automatic), Page(1), Page(2), Page(3));
        var desktop = host.Get<StandInDesktop>();
        // Pauses from inside the event raised for the first page, before the engine can press the
        // key for page 2.
        engine.PageCaptured += _ => { if (session.Pages.Count == 1) engine.Pause(); };

        var run = engine.RunAsync(session);
        // Gives the engine time to press a key or capture again if the pause did not hold.
        await Task.Delay(300);
        Assert.True(engine.IsPaused);
        Assert.Single(session.Pages);
        Assert.Equal(0, desktop.CurrentPage);
        Assert.Equal(SessionStatus.Paused, session.Status);
        engine.Resume();

        Assert.Contains("end of the document", await run.WaitAsync(Timeout));
        Assert.Equal(3, session.Pages.Count);
    }

    [Fact]
    public async Task A_failed_run_marks_the_session_interrupted()
    {
        var settings = Fast(CaptureMode.Automatic);
        settings.Region = new PixelRect(W, H, 50, 50); // off the screen
        using var host = Host();
        var (engine, session) = await StartAsync(host, settings, Page(1));

        var reason = await engine.RunAsync(session).WaitAsync(Timeout);

        Assert.StartsWith("Capture failed", reason);
        var saved = await host.Get<ISessionService>().LoadAsync(session.FolderPath);
        Assert.Equal(SessionStatus.Interrupted, saved!.Status);
    }

    /// <summary>Short waits, no retries and no stability wait, so a run over a few pages takes well under a second.</summary>
    private static CaptureSettings Fast(CaptureMode mode) => new()
    {
        Mode = mode,
        Region = new PixelRect(0, 0, W, H),
        TimedIntervalMs = 0,
        MinCaptureIntervalMs = 0,
        Navigation = new NavigationSettings { DelayBeforeKeyMs = 0, DelayAfterKeyMs = 0, MaxWaitForChangeMs = 50, RetryAttempts = 0 },
        EndDetection = new EndDetectionSettings { DuplicateRetryCount = 0, WaitUntilStable = false },
    };

    /// <summary>
    /// DrawPage draws a W by H page whose content depends on the seed, so equal seeds give equal
    /// pages and the tests rely on different seeds giving different hashes.
    /// </summary>
    private static Bitmap Page(int seed) => TestHost.DrawPage(W, H, seed);

    /// <summary>A 320 × 240 slide: the title in a bar, then one bullet line per further string.</summary>
    private static Bitmap Slide(string[] lines)
    {
        // Title bar 40 pixels high; bullets start at y 60 and sit 30 pixels apart, so three
        // bullets land at 60, 90 and 120.
        var bmp = new Bitmap(320, 240);
        using var g = Graphics.FromImage(bmp);
        using var title = new Font(FontFamily.GenericSansSerif, 15, FontStyle.Bold, GraphicsUnit.Pixel);
        using var body = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel);
        g.Clear(Color.White);
        g.FillRectangle(Brushes.SteelBlue, 0, 0, 320, 40);
        g.DrawString(lines[0], title, Brushes.White, 16, 10);
        for (int i = 1; i < lines.Length; i++) g.DrawString("• " + lines[i], body, Brushes.Black, 16, 60 + (i - 1) * 30);
        return bmp;
    }

    /// <summary>The container as the app builds it, with CaptureEngine registered as App.ConfigureServices does.</summary>
    private static TestHost Host() => new(s => s.AddTransient<CaptureEngine>());

    /// <summary>Opens the document on the stand-in screen and creates the session as the wizard does.</summary>
    private static async Task<(CaptureEngine, CaptureSession)> StartAsync(TestHost host, CaptureSettings settings, params Bitmap[] document)
    {
        // The document is shown before the session and engine exist, so the first capture already
        // sees page 1.
        host.Get<StandInDesktop>().Show(document);
        var session = await host.Get<ISessionService>().CreateAsync("Test", settings);
        return (host.Get<CaptureEngine>(), session);
    }

    /// <summary>The saved pages as letters, told apart by their hashes.</summary>
    private static string Pattern(CaptureSession session, params (char Letter, Bitmap Page)[] pages)
    {
        // ToDictionary throws on equal keys, so every reference page passed in must hash
        // differently; each is hashed through a BitmapFrame over a copy of it.
        var letters = pages.ToDictionary(p => { using var f = new BitmapFrame(new Bitmap(p.Page)); return f.PerceptualHash; }, p => p.Letter);
        // A saved page matching no reference shows as '?', which no expected pattern contains.
        return string.Concat(session.Pages.Select(p => letters.GetValueOrDefault(p.PerceptualHash, '?')));
    }
}
