/*
 * Exposes the AppPaths storage, sessions and log locations and does disk maintenance over them.
 * Free-space lookups resolve a path to its drive and return long.MaxValue whenever the drive
 * cannot be read, which makes IsDiskSpaceLow report false. Two temp sweeps visit the temp
 * subfolder of each session folder: one deletes old files recursively and counts only successful
 * deletes, the other deletes every top-level file and abandons a folder at its first error.
 */
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>Storage root access, disk-space checks, temp cleanup.</summary>
public sealed class StorageService : IStorageService
{
    private readonly AppPaths _paths;
    private readonly IAppLog _log;

    public StorageService(AppPaths paths, IAppLog log)
    {
        _paths = paths;
        _log = log;
    }

    public string StorageRoot => _paths.StorageRoot;
    public string SessionsRoot => _paths.SessionsRoot;
    public string LogsRoot => _paths.AppLogFolder;

    public void EnsureFolders()
    {
        Directory.CreateDirectory(_paths.StorageRoot);
        Directory.CreateDirectory(_paths.SessionsRoot);
        Directory.CreateDirectory(_paths.AppLogFolder);
    }

    public long GetFreeDiskBytes(string path)
    {
        try
        {
            // GetFullPath first so a relative path resolves against the current directory;
            // C:\data\x yields root C:\.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return long.MaxValue;
            var drive = new DriveInfo(root);
            return drive.IsReady ? drive.AvailableFreeSpace : long.MaxValue;
        }
        catch (Exception ex)
        {
            _log.Warn("Could not determine free disk space.", ex);
            return long.MaxValue;
        }
    }

    /// <summary>
    /// With a 1 GB threshold, 500 MB free gives true; an unreadable drive gives long.MaxValue and
    /// so false.
    /// </summary>
    public bool IsDiskSpaceLow(long thresholdBytes) => GetFreeDiskBytes(_paths.StorageRoot) < thresholdBytes;

    public async Task<int> CleanupAbandonedTempAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        int removed = 0;
        // With olderThan of 24 hours at 12:00 UTC, only files last written before 12:00 the
        // previous day are removed.
        var cutoff = DateTime.UtcNow - olderThan;
        if (!Directory.Exists(_paths.SessionsRoot)) return 0;

        foreach (var sessionDir in Directory.EnumerateDirectories(_paths.SessionsRoot))
        {
            // Checked once per session folder, not per file.
            ct.ThrowIfCancellationRequested();
            var temp = Path.Combine(sessionDir, "temp");
            if (!Directory.Exists(temp)) continue;
            foreach (var file in Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Errors are caught per file, so a locked file is logged and the sweep
                    // continues.
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        removed++;
                    }
                }
                catch (Exception ex) { _log.Warn($"Could not delete temp file '{file}'.", ex); }
            }
        }
        // No real asynchronous work happens; this only satisfies the async signature.
        await Task.CompletedTask;
        return removed;
    }

    public int DeleteAllTempFiles()
    {
        int removed = 0;
        if (!Directory.Exists(_paths.SessionsRoot)) return 0;
        foreach (var sessionDir in Directory.EnumerateDirectories(_paths.SessionsRoot))
        {
            var temp = Path.Combine(sessionDir, "temp");
            if (!Directory.Exists(temp)) continue;
            try
            {
                // Non-recursive, and the try wraps the whole loop: the first failed delete stops
                // this folder, while earlier deletes still count.
                foreach (var file in Directory.EnumerateFiles(temp))
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch (Exception ex) { _log.Warn($"Could not clean temp folder '{temp}'.", ex); }
        }
        return removed;
    }
}
