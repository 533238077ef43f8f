/*
 * Shows where settings, sessions and logs are stored and offers a command that deletes temporary
 * files.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>Where the app keeps its data on this PC.</summary>
public sealed partial class PrivacyViewModel(ISettingsService settings, IStorageService storage) : ObservableObject
{
    private readonly ISettingsService _settings = settings;
    private readonly IStorageService _storage = storage;

    /// <summary>
    /// Each path is read from its service on every get, not cached.
    /// </summary>
    public string AppDataPath => _settings.AppDataPath;
    public string SessionsPath => _storage.SessionsRoot;
    public string LogsPath => _storage.LogsRoot;

    [ObservableProperty]
    private string _message = string.Empty;

    [RelayCommand]
    private void DeleteTempFiles()
    {
        int removed = _storage.DeleteAllTempFiles();
        // Reports the count returned by the storage service; for example, 3 removed shows "Deleted
        // 3 temporary file(s)."
        Message = $"Deleted {removed} temporary file(s).";
    }
}
