// Stand-in for the Windows machine identity (the registry's MachineGuid), which machines without
// Windows lack: the id is derived from the host name instead, hashed and grouped the same way.
using System.Security.Cryptography;
using System.Text;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Stubs;

public sealed class StandInMachineIdentity : IMachineIdentity
{
    public string GetMachineId()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..20];

    public string GetFriendlyId() => string.Join('-', GetMachineId().Chunk(4).Select(c => new string(c)));
}
