using System.Text.Json.Serialization;

namespace PageCaptureStudio.Core.Models;

/// <summary>
/// One capture session: a folder holding session.json, captures/, thumbnails/, exports/ and temp/.
/// File names of pages and thumbnails are stored relative to their folder, so a moved session
/// folder still resolves them.
/// </summary>
public sealed class CaptureSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Session";
    /// <summary>Set from where session.json actually sits whenever a session is loaded.</summary>
    [JsonIgnore] public string FolderPath { get; set; } = string.Empty;
    public CaptureSettings Settings { get; set; } = new();
    public string? TargetDescription { get; set; }
    public SessionStatus Status { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    public string? SessionThumbnailFileName { get; set; }
    public List<CapturePage> Pages { get; set; } = new();
    public List<ExportRecord> ExportHistory { get; set; } = new();

    [JsonIgnore] public int PageCount => Pages.Count;
    [JsonIgnore] public string SessionFilePath => Path.Combine(FolderPath, "session.json");
    [JsonIgnore] public string CapturesPath => Path.Combine(FolderPath, "captures");
    [JsonIgnore] public string ThumbnailsPath => Path.Combine(FolderPath, "thumbnails");
    [JsonIgnore] public string ExportsPath => Path.Combine(FolderPath, "exports");
    [JsonIgnore] public string TempPath => Path.Combine(FolderPath, "temp");

    public void Touch() => ModifiedUtc = DateTime.UtcNow;

    /// <summary>Numbers the pages 1..n in list order.</summary>
    public void ReindexPages()
    {
        for (int i = 0; i < Pages.Count; i++) Pages[i].Order = i + 1;
    }
}

public sealed class CapturePage
{
    public int Order { get; set; }
    /// <summary>Relative to the session's captures folder.</summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>Relative to the session's thumbnails folder.</summary>
    public string? ThumbnailFileName { get; set; }
    public string? DisplayName { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public ulong PerceptualHash { get; set; }
    public int RotationDegrees { get; set; }
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>What the session lists show, read from session.json.</summary>
public sealed class SessionSummary
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public SessionStatus Status { get; set; }
    public int PageCount { get; set; }
    public string? TargetDescription { get; set; }
    /// <summary>Full path of the session's thumbnail, when it exists.</summary>
    public string? ThumbnailPath { get; set; }
}
