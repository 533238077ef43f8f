using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface IWindowService
{
    /// <summary>Visible top-level windows that have a title.</summary>
    IReadOnlyList<WindowInfo> GetWindows();
    bool ActivateWindow(nint handle);
    bool IsForeground(nint handle);
}
