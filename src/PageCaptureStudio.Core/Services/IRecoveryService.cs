/*
 * Finds sessions that can be recovered and marks a session as interrupted.
 */
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface IRecoveryService
{
    Task<IReadOnlyList<SessionSummary>> FindRecoverableSessionsAsync(CancellationToken ct = default);
    Task MarkInterruptedAsync(CaptureSession session, CancellationToken ct = default);
}
