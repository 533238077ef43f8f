/*
 * Declares the Win32 structures, constants and functions used for screen metrics, monitor and
 * window enumeration, window focus, and synthetic mouse and keyboard input. Struct layouts are
 * fixed so the marshaller passes them in the shapes user32 and dwmapi expect.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PageCaptureStudio.Capture;

/// <summary>The user32 (and dwmapi) calls the Win32 services make. Declarations compile anywhere; they run only on Windows.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// GetSystemMetrics indices for the virtual screen's left, top, width and height, which span
    /// every monitor; left and top can be negative.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    public const uint MONITORINFOF_PRIMARY = 1;
    public const int SW_RESTORE = 9;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4;

    /// <summary>
    /// Both callbacks return true to continue the enumeration and false to stop it.
    /// </summary>
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);
    public delegate bool EnumWindowsProc(nint hwnd, nint data);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// cbSize must hold the marshalled size of this struct; that is how GetMonitorInfo tells
        /// the extended form, with szDevice, from the plain one.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>
        /// INPUT_MOUSE or INPUT_KEYBOARD, choosing which member of u SendInput reads.
        /// </summary>
        public uint type;
        public InputUnion u;
    }

    // Both kinds share one slot, as in the Win32 union, so INPUT has the size SendInput expects.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(nint hwnd);
    /// <summary>
    /// max counts the terminating null, so reading a title of GetWindowTextLength characters needs
    /// a buffer of that length plus one.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    /// <summary>
    /// Returns how many inputs were inserted; size must be the marshalled size of INPUT, and
    /// SetLastError lets the code of a failure be read afterwards.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
