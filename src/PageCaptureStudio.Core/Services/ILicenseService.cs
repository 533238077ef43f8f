using PageCaptureStudio.Core.Licensing;

namespace PageCaptureStudio.Core.Services;

public interface ILicenseService
{
    /// <summary>May be raised off the UI thread.</summary>
    event EventHandler? Changed;
    bool IsPro { get; }
    int CapturesRemainingToday { get; }
    int FreeDailyLimit { get; }
    LicenseState State { get; }
    Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default);
    Task DeactivateAsync(CancellationToken ct = default);
    Task LoadAsync(CancellationToken ct = default);
    /// <summary>Checks and charges one capture; false with the reason when the plan refuses it.</summary>
    bool TryConsumeCapture(out string? reason);
    /// <summary>The watermark new captures get, or null when none.</summary>
    WatermarkOptions? WatermarkForNewCaptures();
}
