using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using static PageCaptureStudio.Capture.NativeMethods;

namespace PageCaptureStudio.Capture;

/// <summary>Key presses and clicks injected with SendInput, as if typed by the user.</summary>
[SupportedOSPlatform("windows")]
public sealed class KeyboardInputService : IKeyboardInputService
{
    public void SendNavigationKey(NavigationKey key)
    {
        // The arrow and paging keys sit on the extended block; without the flag they read as the keypad's.
        var (vk, extended) = key switch
        {
            NavigationKey.PageDown => ((ushort)0x22, true),
            NavigationKey.Right => ((ushort)0x27, true),
            NavigationKey.Down => ((ushort)0x28, true),
            NavigationKey.Space => ((ushort)0x20, false),
            _ => ((ushort)0x0D, false),
        };
        uint flags = extended ? KEYEVENTF_EXTENDEDKEY : 0;
        Send(Key(vk, flags), Key(vk, flags | KEYEVENTF_KEYUP));
    }

    public void ClickAt(int x, int y)
    {
        SetCursorPos(x, y);
        Send(Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP));
    }

    private static INPUT Key(ushort vk, uint flags)
        => new() { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = flags } } };

    private static INPUT Mouse(uint flags)
        => new() { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { dwFlags = flags } } };

    private static void Send(params INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
}
