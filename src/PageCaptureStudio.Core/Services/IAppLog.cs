/*
 * Logging contract with three levels; warnings and errors may carry an exception.
 */
namespace PageCaptureStudio.Core.Services;

public interface IAppLog
{
    void Info(string message);
    void Warn(string message, Exception? ex = null);
    void Error(string message, Exception? ex = null);
}
