/*
 * Owns the current settings and the app-data path; changes go through UpdateAsync, which applies a
 * mutation to the settings.
 */
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface ISettingsService
{
    AppSettings Current { get; }
    string AppDataPath { get; }
    Task LoadAsync(CancellationToken ct = default);
    Task UpdateAsync(Action<AppSettings> mutate, CancellationToken ct = default);
    /// <summary>Raised after an update has been saved.</summary>
    event EventHandler? SettingsChanged;
}
