using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

/// <summary>Reads pixels off the screen. All coordinates are physical screen pixels.</summary>
public interface ICaptureService
{
    IReadOnlyList<MonitorInfo> GetMonitors();
    /// <summary>The rectangle that holds every monitor.</summary>
    PixelRect GetVirtualScreenBounds();
    Task<ICapturedFrame> CaptureRegionAsync(PixelRect region, CancellationToken ct = default);
}
