namespace PageCaptureStudio.Core.Services;

public interface IActivationClient
{
    Task<ActivationOutcome> ActivateAsync(string key, string machineId, CancellationToken ct = default);
    Task<ActivationOutcome> DeactivateAsync(string key, string machineId, CancellationToken ct = default);
}

/// <summary>What the activation server (or the local fallback) answered.</summary>
public sealed record ActivationOutcome(bool Success, string Message);
