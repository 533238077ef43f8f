using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Capture;

/// <summary>
/// This PC's id: the MachineGuid Windows writes at setup, hashed so the GUID itself is never sent.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryMachineIdentity : IMachineIdentity
{
    private readonly string _id = ReadId();

    public string GetMachineId() => _id;

    public string GetFriendlyId() => string.Join('-', _id.Chunk(4).Select(c => new string(c)));

    private static string ReadId()
    {
        // The 64-bit view: a 32-bit process would otherwise be redirected to a key without the value.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = (string)key!.GetValue("MachineGuid")!;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid)))[..20];
    }
}
