// Stand-in for the Windows desktop the Capture project drives (screen pixels, monitors, the window
// list and foreground window, key and mouse input), which machines without Windows lack: a document
// shown as page images in one viewer window. The navigation key shows the next page and stays on the
// last one; there is one monitor the size of the page; the viewer is always in front.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using PageCaptureStudio.Capture;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Stubs;

[SupportedOSPlatform("windows")]
public sealed class StandInDesktop : ICaptureService, IKeyboardInputService, IWindowService
{
    public const nint ViewerHandle = 1;

    private readonly object _gate = new();
    private List<Bitmap> _pages = new();

    /// <summary>The zero-based page on screen.</summary>
    public int CurrentPage { get; private set; }

    /// <summary>Opens a document: its pages, the first one on screen.</summary>
    public void Show(params Bitmap[] pages)
    {
        lock (_gate)
        {
            _pages = pages.ToList();
            CurrentPage = 0;
        }
    }

    private PixelRect Screen
    {
        get { lock (_gate) return _pages.Count == 0 ? default : new PixelRect(0, 0, _pages[CurrentPage].Width, _pages[CurrentPage].Height); }
    }

    public IReadOnlyList<MonitorInfo> GetMonitors() => new[] { new MonitorInfo { Name = "Viewer", Bounds = Screen, IsPrimary = true } };

    public PixelRect GetVirtualScreenBounds() => Screen;

    /// <summary>Crops the page on screen; a region off the page fails as GDI+ does.</summary>
    public Task<ICapturedFrame> CaptureRegionAsync(PixelRect region, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var crop = _pages[CurrentPage].Clone(new Rectangle(region.X, region.Y, region.Width, region.Height), PixelFormat.Format32bppArgb);
            return Task.FromResult<ICapturedFrame>(new BitmapFrame(crop));
        }
    }

    public void SendNavigationKey(NavigationKey key)
    {
        lock (_gate) CurrentPage = Math.Min(CurrentPage + 1, _pages.Count - 1);
    }

    /// <summary>A click inside the viewer only focuses it, and it always has the focus.</summary>
    public void ClickAt(int x, int y) { }

    public IReadOnlyList<WindowInfo> GetWindows()
        => new[] { new WindowInfo { Handle = ViewerHandle, Title = "Document viewer", ProcessName = "viewer", IsForeground = true, Bounds = Screen } };

    public bool ActivateWindow(nint handle) => handle == ViewerHandle;

    public bool IsForeground(nint handle) => handle == ViewerHandle;
}
