using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

/// <summary>Sends input to the foreground window, as the user would.</summary>
public interface IKeyboardInputService
{
    void SendNavigationKey(NavigationKey key);
    /// <summary>A left click at a physical screen point.</summary>
    void ClickAt(int x, int y);
}
