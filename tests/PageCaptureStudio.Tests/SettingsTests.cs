/*
 * Checks that settings survive a simulated restart and that a damaged settings file falls back to
 * defaults. Restart.On builds a new TestHost whose AppPaths reuse the first host's default storage
 * folder and app-data folder. Only what was written to disk carries over to the second host.
 */
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Infrastructure;
using Xunit;

namespace PageCaptureStudio.Tests;

internal static class Restart
{
    /// <summary>A second container on the first one's app-data folder: the app started again.</summary>
    public static TestHost On(TestHost first)
        => new(s => s.AddSingleton(new AppPaths(Path.Combine(first.Root, "storage"), first.Paths.AppDataFolder)));
}

public sealed class SettingsTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Saved_settings_load_after_a_restart_and_apply_the_storage_root()
    {
        var root = Path.Combine(_host.Root, "other-drive");
        var settings = _host.Get<ISettingsService>();
        await settings.LoadAsync();
        await settings.UpdateAsync(s =>
        {
            s.Theme = AppTheme.Dark;
            s.DefaultImageFormat = ImageFormat.Jpeg;
            s.TempCleanupDays = 3;
            s.StorageRootPath = root;
        });
        // The new storage root takes effect at once in the same host, with sessions under
        // root/Sessions and no restart needed.
        Assert.Equal(Path.Combine(root, "Sessions"), _host.Get<IStorageService>().SessionsRoot);

        using var again = Restart.On(_host);
        var reloaded = again.Get<ISettingsService>();
        await reloaded.LoadAsync();

        Assert.Equal(AppTheme.Dark, reloaded.Current.Theme);
        Assert.Equal(ImageFormat.Jpeg, reloaded.Current.DefaultImageFormat);
        Assert.Equal(3, reloaded.Current.TempCleanupDays);
        // Creating a session in the restarted host shows that the stored storage root is applied
        // on load, not only the theme and image format.
        var session = await again.Get<ISessionService>().CreateAsync("There", new CaptureSettings());
        Assert.StartsWith(Path.Combine(root, "Sessions"), session.FolderPath);
    }

    [Fact]
    public async Task An_unreadable_settings_file_gives_the_defaults()
    {
        _host.Paths.EnsureAppDataFolders();
        // The JSON is cut off partway. LoadAsync must not throw, and every value falls back to its
        // default, including the storage root, which stays under Root/storage.
        File.WriteAllText(_host.Paths.SettingsFilePath, "{ \"Theme\": \"Dark\", ");
        var settings = _host.Get<ISettingsService>();

        await settings.LoadAsync();

        Assert.Equal(AppTheme.System, settings.Current.Theme);
        Assert.Equal(new AppSettings().DefaultJpegQuality, settings.Current.DefaultJpegQuality);
        Assert.Equal(Path.Combine(_host.Root, "storage", "Sessions"), _host.Get<IStorageService>().SessionsRoot);
    }
}
