using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.App.Services;

public interface IDialogService
{
    void Info(string title, string message);
    void Error(string title, string message);
    bool Confirm(string title, string message);
    /// <summary>The text entered, or null when canceled.</summary>
    string? Prompt(string title, string message, string initial);
    /// <summary>The folder chosen, or null when canceled.</summary>
    string? PickFolder(string title, string? initialFolder);
    /// <summary>A region of the screen in physical pixels, or null when canceled.</summary>
    Task<PixelRect?> SelectRegionAsync(PixelRect? initial);
    WindowInfo? SelectWindow();
}
