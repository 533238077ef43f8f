/*
 * Groups one session's capture configuration into navigation, end-detection and output parts, each
 * created with defaults so none is null on a new object.
 */
using PageCaptureStudio.Core.Geometry;

namespace PageCaptureStudio.Core.Models;

/// <summary>How one session captures, as the wizard set it up; stored in session.json.</summary>
public sealed class CaptureSettings
{
    public CaptureMode Mode { get; set; }
    public PixelRect Region { get; set; }
    /// <summary>The target window's handle; 0 when none was chosen.</summary>
    public long TargetWindowHandle { get; set; }
    public string? TargetDescription { get; set; }
    public int TimedIntervalMs { get; set; } = 2000;
    /// <summary>
    /// Lower bound between captures: in the timed-run test, a 20 ms interval with a 150 ms minimum
    /// still leaves about 150 ms between pages.
    /// </summary>
    public int MinCaptureIntervalMs { get; set; } = 500;
    public bool PauseOnFocusLoss { get; set; } = true;
    public NavigationSettings Navigation { get; set; } = new();
    public EndDetectionSettings EndDetection { get; set; } = new();
    public OutputSettings Output { get; set; } = new();
}

public sealed class NavigationSettings
{
    public NavigationKey Key { get; set; }
    public int DelayBeforeKeyMs { get; set; } = 150;
    public int DelayAfterKeyMs { get; set; } = 600;
    public int MaxWaitForChangeMs { get; set; } = 4000;
    public int RetryAttempts { get; set; } = 2;
    public bool OnlyWhenTargetActive { get; set; } = true;
    public bool ClickInsideTargetFirst { get; set; }
}

public sealed class EndDetectionSettings
{
    public double SimilarityThreshold { get; set; } = 0.985;
    public DuplicatePolicy DuplicatePolicy { get; set; }
    /// <summary>
    /// Extra attempts made before DuplicatePolicy applies to a repeated page; 0 applies the policy
    /// at the first repeat.
    /// </summary>
    public int DuplicateRetryCount { get; set; } = 2;
    public int MaxPages { get; set; } = 1000;
    public int MaxSessionMinutes { get; set; } = 60;
    public bool DetectBlankFrames { get; set; } = true;
    public bool WaitUntilStable { get; set; } = true;
}

public sealed class OutputSettings
{
    public ImageFormat Format { get; set; }
    public int JpegQuality { get; set; } = 90;
    /// <summary>
    /// Page files are named as the prefix, an underscore and the page number padded to this many
    /// digits: prefix scan gives scan_0001.jpg for the first JPEG page.
    /// </summary>
    public string FileNamePrefix { get; set; } = "page";
    public int FileNameDigits { get; set; } = 4;
}
