/*
 * Checks for a newer release and reports the result.
 */
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default);
}
