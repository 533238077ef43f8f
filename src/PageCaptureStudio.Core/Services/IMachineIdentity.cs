namespace PageCaptureStudio.Core.Services;

/// <summary>Identifies this PC for binding a licence to it.</summary>
public interface IMachineIdentity
{
    /// <summary>The id sent to the activation client and stored with the licence.</summary>
    string GetMachineId();
    /// <summary>The same id grouped for reading, shown to the user.</summary>
    string GetFriendlyId();
}
