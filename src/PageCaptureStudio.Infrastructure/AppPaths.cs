/*
 * Works out two locations from the product name: a per-user app data folder for fixed files
 * (settings, branding, licence, logs) and a separate storage root that holds sessions. Characters
 * that are invalid in file names are replaced in the product name first. Derived paths are built
 * fresh on every read, so after SetStorageRoot the SessionsRoot path follows the new root at once.
 * The constructor creates no folders; EnsureAppDataFolders must run before anything writes logs.
 */
using PageCaptureStudio.Core.Branding;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Resolves where the app keeps its files. App data (settings, branding, license cache)
/// lives under the user profile; capture sessions can be redirected to any drive by the user.
/// </summary>
public sealed class AppPaths
{
    public string AppDataFolder { get; }
    public string StorageRoot { get; private set; }
    public string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");
    public string BrandingFilePath => Path.Combine(AppDataFolder, "branding.json");
    public string LicenseFilePath => Path.Combine(AppDataFolder, "license.json");
    public string AppLogFolder => Path.Combine(AppDataFolder, "logs");
    public string SessionsRoot => Path.Combine(StorageRoot, "Sessions");

    /// <summary>
    /// An override that is null, empty or only whitespace counts as absent, so the path falls back
    /// to the roaming ApplicationData or Documents folder plus the cleaned product name.
    /// </summary>
    public AppPaths(string? storageRootOverride = null, string? appDataOverride = null)
    {
        var product = SanitizeFolder(AppBranding.Default.ProductName);
        AppDataFolder = string.IsNullOrWhiteSpace(appDataOverride)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product)
            : appDataOverride;
        StorageRoot = string.IsNullOrWhiteSpace(storageRootOverride)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), product)
            : storageRootOverride;
    }

    public void SetStorageRoot(string root)
    {
        // A blank root is ignored without error and the previous root stays in place.
        if (!string.IsNullOrWhiteSpace(root)) StorageRoot = root;
    }

    public void EnsureAppDataFolders()
    {
        Directory.CreateDirectory(AppDataFolder);
        Directory.CreateDirectory(AppLogFolder);
    }

    private static string SanitizeFolder(string name)
    {
        // Each invalid character becomes an underscore, so a name like "A/B" turns into "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
