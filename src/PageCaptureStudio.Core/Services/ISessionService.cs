using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface ISessionService
{
    Task<CaptureSession> CreateAsync(string? name, CaptureSettings settings, CancellationToken ct = default);
    Task SaveAsync(CaptureSession session, CancellationToken ct = default);
    Task<CaptureSession?> LoadAsync(string sessionFolderOrFile, CancellationToken ct = default);
    Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken ct = default);
    Task DeleteAsync(CaptureSession session, bool deleteFiles, CancellationToken ct = default);
    /// <summary>Full path of the next capture file; the page stores only its file name.</summary>
    string BuildCaptureFilePath(CaptureSession session, int oneBasedIndex, ImageFormat format);
    /// <summary>Full path of a page's thumbnail; the page stores only its file name.</summary>
    string BuildThumbnailFilePath(CaptureSession session, CapturePage page);
}
