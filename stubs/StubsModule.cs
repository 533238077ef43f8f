// Registers the stand-ins for the Windows desktop, in place of the Capture project's AddCapture().
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Stubs;

public static class StubsModule
{
    public static IServiceCollection AddStandIns(this IServiceCollection services)
    {
        services.AddSingleton<IMachineIdentity, StandInMachineIdentity>();
        return services;
    }
}
