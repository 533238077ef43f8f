/*
 * Keeps each capture session as a folder under the sessions root, holding a session.json and
 * captures, thumbnails, exports and temp subfolders. CreateAsync picks a free folder and writes
 * the first metadata; SaveAsync touches the session and rewrites the file atomically; LoadAsync
 * reads it back and points FolderPath at wherever the file now lives. ListAsync loads each
 * folder's metadata into summaries, newest first. DeleteAsync removes either the whole folder or
 * only the metadata, and the two path builders name capture and thumbnail files inside a session's
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Core.Utilities;

namespace PageCaptureStudio.Infrastructure;

public sealed class SessionService : ISessionService
{
    private readonly AppPaths _paths;
    private readonly IAppLog _log;

    public SessionService(AppPaths paths, IAppLog log)
    {
        _paths = paths;
        _log = log;
    }

    public async Task<CaptureSession> CreateAsync(string? name, CaptureSettings settings, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_paths.SessionsRoot);
        var folderName = FileNaming.SessionFolderName(name, DateTime.Now);
        var folder = Path.Combine(_paths.SessionsRoot, folderName);
        var attempt = 1;
        // Avoid collisions if two sessions are created in the same second.
        while (Directory.Exists(folder))
        {
            // Suffixes count up from 1 (name, name_1, name_2) until a folder name is free; the
            // base name is built from the current local time.
            folder = Path.Combine(_paths.SessionsRoot, $"{folderName}_{attempt++}");
        }

        // A blank name is stored as "Session", though the folder name above was built from the
        // original value.
        var session = new CaptureSession
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Session" : name!,
            FolderPath = folder,
            Settings = settings,
            // Stamp the description up front so the session.json on disk reads sensibly even
            // if it's inspected before anything's captured.
            TargetDescription = settings.TargetDescription,
            Status = SessionStatus.Empty
        };

        Directory.CreateDirectory(session.CapturesPath);
        Directory.CreateDirectory(session.ThumbnailsPath);
        Directory.CreateDirectory(session.ExportsPath);
        Directory.CreateDirectory(session.TempPath);

        await SaveAsync(session, ct).ConfigureAwait(false);
        _log.Info($"Created session '{session.Name}' at {folder}");
        return session;
    }

    public async Task SaveAsync(CaptureSession session, CancellationToken ct = default)
    {
        session.Touch();
        await JsonUtil.WriteAtomicAsync(session.SessionFilePath, session, ct).ConfigureAwait(false);
    }

    public async Task<CaptureSession?> LoadAsync(string sessionFolderOrFile, CancellationToken ct = default)
    {
        // Accepts either a session folder or the path of its metadata file; a folder is resolved
        // to its session.json.
        var sessionFile = Directory.Exists(sessionFolderOrFile)
            ? Path.Combine(sessionFolderOrFile, "session.json")
            : sessionFolderOrFile;
        try
        {
            var session = await JsonUtil.ReadAsync<CaptureSession>(sessionFile, ct).ConfigureAwait(false);
            if (session is null) return null;
            var dir = Path.GetDirectoryName(sessionFile);
            // FolderPath is taken from where the file actually is rather than from the stored
            // value, so a session that was moved to another folder follows it.
            if (!string.IsNullOrEmpty(dir)) session.FolderPath = dir;
            session.ReindexPages();
            return session;
        }
        catch (Exception ex)
        {
            // Any read or parse error is logged and returned as null, the same as a null document,
            // so ListAsync simply skips that folder.
            _log.Error($"Corrupted or unreadable session metadata at '{sessionFile}'.", ex);
            return null;
        }
    }

    public async Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken ct = default)
    {
        var result = new List<SessionSummary>();
        // A missing sessions root means there are no sessions, not an error.
        if (!Directory.Exists(_paths.SessionsRoot)) return result;

        foreach (var dir in Directory.EnumerateDirectories(_paths.SessionsRoot))
        {
            ct.ThrowIfCancellationRequested();
            var sessionFile = Path.Combine(dir, "session.json");
            // Folders without a session.json are skipped, which is why deleting only the metadata
            // hides a session from the list.
            if (!File.Exists(sessionFile)) continue;
            var session = await LoadAsync(sessionFile, ct).ConfigureAwait(false);
            if (session is null) continue;
            string? thumb = null;
            if (!string.IsNullOrEmpty(session.SessionThumbnailFileName))
            {
                var candidate = Path.Combine(session.ThumbnailsPath, session.SessionThumbnailFileName);
                // A thumbnail name whose file is missing gives a null ThumbnailPath rather than a
                // broken path.
                if (File.Exists(candidate)) thumb = candidate;
            }
            result.Add(new SessionSummary
            {
                Id = session.Id,
                Name = session.Name,
                FolderPath = session.FolderPath,
                CreatedUtc = session.CreatedUtc,
                ModifiedUtc = session.ModifiedUtc,
                Status = session.Status,
                PageCount = session.PageCount,
                TargetDescription = session.TargetDescription,
                ThumbnailPath = thumb
            });
        }
        // Sorted with the most recently modified session first.
        return result.OrderByDescending(s => s.ModifiedUtc).ToList();
    }

    public async Task DeleteAsync(CaptureSession session, bool deleteFiles, CancellationToken ct = default)
    {
        // With deleteFiles set but no folder on disk, control falls through to the metadata
        // branch; a failed folder delete is logged and rethrown to the caller.
        if (deleteFiles && Directory.Exists(session.FolderPath))
        {
            try
            {
                Directory.Delete(session.FolderPath, recursive: true);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to delete session folder '{session.FolderPath}'.", ex);
                throw;
            }
        }
        else if (File.Exists(session.SessionFilePath))
        {
            // Metadata-only deletion keeps the image files on disk but removes them from the
            // studio's list, which only shows folders that hold a session file.
            File.Delete(session.SessionFilePath);
        }
        // All the work above is synchronous; the await only satisfies the async signature.
        await Task.CompletedTask;
    }

    public string BuildCaptureFilePath(CaptureSession session, int oneBasedIndex, ImageFormat format)
    {
        // Any format other than Png gets a jpg extension.
        var ext = format == ImageFormat.Png ? "png" : "jpg";
        var fileName = FileNaming.SequentialName(
            session.Settings.Output.FileNamePrefix,
            oneBasedIndex,
            session.Settings.Output.FileNameDigits,
            ext);
        // The captures folder is created again if it is missing, so the caller can write to the
        // returned path directly.
        Directory.CreateDirectory(session.CapturesPath);
        return Path.Combine(session.CapturesPath, fileName);
    }

    public string BuildThumbnailFilePath(CaptureSession session, CapturePage page)
    {
        Directory.CreateDirectory(session.ThumbnailsPath);
        var baseName = Path.GetFileNameWithoutExtension(page.FileName);
        // Thumbnails are named as JPEG whatever the page format, e.g. a page file shot_0001.png
        // maps to shot_0001_thumb.jpg.
        return Path.Combine(session.ThumbnailsPath, baseName + "_thumb.jpg");
    }
}
