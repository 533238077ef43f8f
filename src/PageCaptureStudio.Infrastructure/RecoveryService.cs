/*
 * Finds saved sessions that can be resumed, and marks in-progress sessions as interrupted, using
 * ISessionService for listing and saving.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

public sealed class RecoveryService : IRecoveryService
{
    private readonly ISessionService _sessions;

    public RecoveryService(ISessionService sessions)
    {
        _sessions = sessions;
    }

    public async Task<IReadOnlyList<SessionSummary>> FindRecoverableSessionsAsync(CancellationToken ct = default)
    {
        var all = await _sessions.ListAsync(ct).ConfigureAwait(false);
        // "Recoverable" = anything that didn't finish cleanly but still has pages on disk.
        return all.Where(s =>
            s.Status is SessionStatus.Interrupted or SessionStatus.Active or SessionStatus.Paused ||
            (s.Status == SessionStatus.Empty && s.PageCount > 0)).ToList();
    }

    /// <summary>
    /// Only Active or Paused sessions change; any other status, including Interrupted or Empty, is
    /// left as it is and nothing is saved.
    /// </summary>
    public async Task MarkInterruptedAsync(CaptureSession session, CancellationToken ct = default)
    {
        if (session.Status is SessionStatus.Active or SessionStatus.Paused)
        {
            session.Status = SessionStatus.Interrupted;
            await _sessions.SaveAsync(session, ct).ConfigureAwait(false);
        }
    }
}
