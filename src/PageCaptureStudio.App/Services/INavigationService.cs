namespace PageCaptureStudio.App.Services;

public interface INavigationService
{
    /// <summary>The view model of the page on show; MainWindow picks its view by type.</summary>
    object? CurrentPage { get; }
    event Action? CurrentPageChanged;
    void Navigate(string key, object? parameter = null);
}
