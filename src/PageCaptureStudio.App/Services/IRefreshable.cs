namespace PageCaptureStudio.App.Services;

/// <summary>A page that reloads its data each time it is navigated to.</summary>
public interface IRefreshable
{
    Task RefreshAsync();
}
