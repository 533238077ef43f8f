/*
 * Plain descriptions of a monitor and a top-level window, both in pixel coordinates, as the
 * capture and window services report them.
 */
using PageCaptureStudio.Core.Geometry;

namespace PageCaptureStudio.Core.Models;

public sealed class MonitorInfo
{
    public string Name { get; set; } = string.Empty;
    public PixelRect Bounds { get; set; }
    public bool IsPrimary { get; set; }

    public override string ToString()
        => $"{Name} {Bounds.Width} × {Bounds.Height}{(IsPrimary ? " (primary)" : string.Empty)}";
}

public sealed class WindowInfo
{
    public nint Handle { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public bool IsForeground { get; set; }
    public PixelRect Bounds { get; set; }
}
