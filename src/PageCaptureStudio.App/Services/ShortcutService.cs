/*
 * Registers system-wide hot keys and runs a callback when one is pressed. Register parses the
 * shortcut text, creates the hidden message window on first use, and records the action under a
 * fresh id only when Windows accepts the key. WndProc looks that id up when WM_HOTKEY arrives.
 * UnregisterAll releases every recorded key but keeps the window for later registrations.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.Services;

/// <summary>Global hot keys through RegisterHotKey; WM_HOTKEY arrives at a message-only window on the UI thread.</summary>
public sealed class ShortcutService : IShortcutService
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT stops a held key combination from sending repeated WM_HOTKEY messages.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private static readonly nint HWND_MESSAGE = -3;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly IAppLog _log;
    private readonly Dictionary<int, Action> _actions = new();
    private HwndSource? _window;
    /// <summary>
    /// Ids start at 1 and are never reused, even after a failed registration or UnregisterAll.
    /// </summary>
    private int _nextId = 1;

    public ShortcutService(IAppLog log) => _log = log;

    public void Register(string shortcut, Action action)
    {
        KeyGesture gesture;
        try
        {
            // Parses text such as Ctrl+Shift+Space with the invariant culture; text that cannot be
            // parsed is logged and the shortcut is skipped.
            gesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(shortcut)!;
        }
        catch (Exception ex)
        {
            _log.Warn($"Shortcut '{shortcut}' is not understood.", ex);
            return;
        }

        if (_window is null)
        {
            _window = new HwndSource(new HwndSourceParameters("Shortcuts") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
            _window.AddHook(WndProc);
        }

        int id = _nextId++;
        // WPF's ModifierKeys values (Alt 1, Control 2, Shift 4, Windows 8) are the MOD_ flags.
        if (RegisterHotKey(_window.Handle, id, (uint)gesture.Modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)))
            _actions[id] = action;
        else
            _log.Warn($"Shortcut '{shortcut}' could not be registered; another program may use it.", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
    }

    public void UnregisterAll()
    {
        // The null-forgiving operator holds because entries are added only after the window
        // exists; with no entries the loop never touches it.
        foreach (int id in _actions.Keys) UnregisterHotKey(_window!.Handle, id);
        _actions.Clear();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the id that was passed to RegisterHotKey; ids not in the map, such as
        // those whose registration failed, fall through unhandled.
        if (msg == WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            action();
            handled = true;
        }
        return 0;
    }
}
