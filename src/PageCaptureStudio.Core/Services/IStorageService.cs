/*
 * Storage roots and housekeeping: folder creation, a low-disk check and removal of temporary
 * files.
 */
namespace PageCaptureStudio.Core.Services;

public interface IStorageService
{
    string SessionsRoot { get; }
    string LogsRoot { get; }
    void EnsureFolders();
    bool IsDiskSpaceLow(long thresholdBytes);
    Task<int> CleanupAbandonedTempAsync(TimeSpan olderThan, CancellationToken ct = default);
    int DeleteAllTempFiles();
}
