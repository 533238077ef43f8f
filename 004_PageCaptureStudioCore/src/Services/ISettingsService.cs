using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface ISettingsService
{
    AppSettings Current { get; }
    string AppDataPath { get; }
    Task LoadAsync(CancellationToken ct = default);
    Task UpdateAsync(Action<AppSettings> mutate, CancellationToken ct = default);
}
