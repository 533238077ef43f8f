/*
 * Contract for showing an informational notice with a title and message text.
 */
namespace PageCaptureStudio.App.Services;

public interface INotificationService
{
    void Info(string title, string message);
}
