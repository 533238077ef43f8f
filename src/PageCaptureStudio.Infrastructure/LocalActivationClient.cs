using System.Threading;
using System.Threading.Tasks;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Offline fallback used when no online service is configured. It never phones home:
/// activation succeeds whenever the offline key is cryptographically valid (the local
/// key check in LicenseService already established that). To enable online activation,
/// register a different implementation of <see cref="IActivationClient"/>.
/// </summary>
public sealed class LocalActivationClient : IActivationClient
{
    /// <summary>
    /// Always succeeds and ignores key and machine id; validity rests on the offline check
    /// LicenseService made before calling.
    /// </summary>
    public Task<ActivationOutcome> ActivateAsync(string key, string machineId, CancellationToken ct = default)
        => Task.FromResult(new ActivationOutcome(true, "Activated on this PC."));

    /// <summary>
    /// Always succeeds; nothing is held locally to release.
    /// </summary>
    public Task<ActivationOutcome> DeactivateAsync(string key, string machineId, CancellationToken ct = default)
        => Task.FromResult(new ActivationOutcome(true, "Released from this PC."));
}
