using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using static PageCaptureStudio.Capture.NativeMethods;

namespace PageCaptureStudio.Capture;

/// <summary>The top-level window list and the foreground window, from user32.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowService : IWindowService
{
    public IReadOnlyList<WindowInfo> GetWindows()
    {
        var windows = new List<WindowInfo>();
        var foreground = GetForegroundWindow();
        EnumWindows((hwnd, _) =>
        {
            int length = GetWindowTextLength(hwnd);
            // A minimised window sits at (-32000, -32000): there is nothing of it on screen to capture.
            if (!IsWindowVisible(hwnd) || length == 0 || IsIconic(hwnd)) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(hwnd, title, title.Capacity);
            // GetWindowRect includes the invisible resize borders; DWM's frame bounds are what is on screen.
            DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<RECT>());
            GetWindowThreadProcessId(hwnd, out var pid);
            windows.Add(new WindowInfo
            {
                Handle = hwnd,
                Title = title.ToString(),
                ProcessName = ProcessName(pid),
                IsForeground = hwnd == foreground,
                Bounds = new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
            });
            return true;
        }, 0);
        return windows;
    }

    public bool ActivateWindow(nint handle)
    {
        // A minimised window must be restored first, or it comes to the front still minimised.
        if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
        return SetForegroundWindow(handle);
    }

    public bool IsForeground(nint handle) => GetForegroundWindow() == handle;

    private static string ProcessName(uint pid)
    {
        // The process may have exited since its window was listed.
        try { using var p = Process.GetProcessById((int)pid); return p.ProcessName; }
        catch (ArgumentException) { return string.Empty; }
    }
}
