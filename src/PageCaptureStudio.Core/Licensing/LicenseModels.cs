namespace PageCaptureStudio.Core.Licensing;

public enum LicenseEdition { Free, Pro }

/// <summary>A snapshot of the plan on this PC, for display.</summary>
public sealed class LicenseState
{
    public LicenseEdition Edition { get; init; }
    public string MachineId { get; init; } = string.Empty;
    public string MaskedKey { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public DateTimeOffset? ActivatedUtc { get; init; }
    public bool IsPro => Edition == LicenseEdition.Pro;

    public static LicenseState Free(string machineId) => new() { Edition = LicenseEdition.Free, MachineId = machineId };
}

/// <summary>The signed content of a licence key.</summary>
public sealed class LicensePayload
{
    public string? Email { get; set; }
}

public sealed record ActivationResult(bool Success, string Message, LicenseState State);

/// <summary>Text drawn across captures on the Free plan.</summary>
public sealed class WatermarkOptions
{
    public string Text { get; init; } = string.Empty;

    public static WatermarkOptions ForFree(string productName) => new() { Text = $"{productName} · Free plan" };
}
