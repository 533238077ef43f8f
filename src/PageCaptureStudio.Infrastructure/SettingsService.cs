/*
 * Keeps one in-memory AppSettings instance, filled by LoadAsync from the JSON settings file and
 * written back by SaveAsync. UpdateAsync mutates that instance in place, pushes any non-blank
 * storage root to AppPaths, saves, then raises SettingsChanged, so LoadAsync should run first or
 * defaults get saved.
 */
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Loads/persists <see cref="AppSettings"/> to the app-data JSON file and notifies subscribers so
/// the storage root can be applied immediately.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private readonly AppPaths _paths;
    private readonly IAppLog _log;
    /// <summary>
    /// Starts as defaults, and every path below assigns a non-null instance, so Current is never
    /// null.
    /// </summary>
    private AppSettings _current = new();

    public SettingsService(AppPaths paths, IAppLog log)
    {
        _paths = paths;
        _log = log;
    }

    public AppSettings Current => _current;

    public string AppDataPath => _paths.AppDataFolder;

    public event EventHandler? SettingsChanged;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Outside the try, so a failure creating folders propagates instead of falling back to
        // defaults.
        _paths.EnsureAppDataFolders();
        try
        {
            var loaded = await JsonUtil.ReadAsync<AppSettings>(_paths.SettingsFilePath, ct).ConfigureAwait(false);
            _current = loaded ?? new AppSettings();
        }
        catch (Exception ex)
        {
            _log.Warn("Settings file was unreadable; using defaults.", ex);
            _current = new AppSettings();
        }

        if (!string.IsNullOrWhiteSpace(_current.StorageRootPath))
        {
            _paths.SetStorageRoot(_current.StorageRootPath!);
        }
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        try
        {
            await JsonUtil.WriteAtomicAsync(_paths.SettingsFilePath, _current, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error("Failed to save settings.", ex);
            // Rethrown so UpdateAsync's caller sees it and SettingsChanged is skipped.
            throw;
        }
    }

    public async Task UpdateAsync(Action<AppSettings> mutate, CancellationToken ct = default)
    {
        // Applied to the live instance first; if the save throws, the change and storage root stay
        // in effect but unpersisted.
        mutate(_current);
        if (!string.IsNullOrWhiteSpace(_current.StorageRootPath))
        {
            _paths.SetStorageRoot(_current.StorageRootPath!);
        }
        await SaveAsync(ct).ConfigureAwait(false);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }
}
