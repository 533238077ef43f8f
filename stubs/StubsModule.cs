// Registers the stand-ins for the Windows desktop, in place of the Capture project's AddCapture().
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Stubs;

[SupportedOSPlatform("windows")]
public static class StubsModule
{
    public static IServiceCollection AddStandIns(this IServiceCollection services)
    {
        services.AddSingleton<IMachineIdentity, StandInMachineIdentity>();
        // One desktop behind all three, so a key press changes what the next capture sees.
        services.AddSingleton<StandInDesktop>();
        services.AddSingleton<ICaptureService>(sp => sp.GetRequiredService<StandInDesktop>());
        services.AddSingleton<IKeyboardInputService>(sp => sp.GetRequiredService<StandInDesktop>());
        services.AddSingleton<IWindowService>(sp => sp.GetRequiredService<StandInDesktop>());
        return services;
    }
}
