/*
 * Outcome of an update check; the About page reads ErrorMessage only when CheckSucceeded is false.
 */
namespace PageCaptureStudio.Core.Models;

public sealed class UpdateCheckResult
{
    public bool CheckSucceeded { get; set; }
    public bool UpdateAvailable { get; set; }
    public string? LatestVersion { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ErrorMessage { get; set; }
}
