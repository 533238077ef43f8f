/*
 * Reads the monitor layout and virtual-screen bounds from user32 and copies a screen rectangle
 * into a new bitmap, wrapped as a captured frame. All work runs synchronously on the caller's
 * thread, and the async method returns an already completed task.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using static PageCaptureStudio.Capture.NativeMethods;

namespace PageCaptureStudio.Capture;

/// <summary>Screen pixels through GDI (Graphics.CopyFromScreen) and the monitor layout from user32.</summary>
[SupportedOSPlatform("windows")]
public sealed class ScreenCaptureService : ICaptureService
{
    public IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(0, 0, (nint handle, nint _, ref RECT _, nint _) =>
        {
            var info = new MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(handle, ref info))
            {
                var r = info.rcMonitor;
                monitors.Add(new MonitorInfo
                {
                    Name = info.szDevice,
                    Bounds = new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
                    IsPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0
                });
            }
            // Returning true keeps the enumeration going; a monitor whose info cannot be read is
            // left out instead of ending the list.
            return true;
        }, 0);
        return monitors;
    }

    public PixelRect GetVirtualScreenBounds() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    public Task<ICapturedFrame> CaptureRegionAsync(PixelRect region, CancellationToken ct = default)
    {
        var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            // Copies from screen coordinates region.X, region.Y to the bitmap's origin, so the
            // frame holds only the region; the bitmap is handed to the frame without being
            // disposed here.
            g.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height), CopyPixelOperation.SourceCopy);
        }
        return Task.FromResult<ICapturedFrame>(new BitmapFrame(bitmap));
    }
}
