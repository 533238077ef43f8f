/*
 * Registers the Windows implementations of screen capture, window listing, keyboard input and
 * machine identity as singletons, so each resolves to one shared instance for the container's
 * life.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Capture;

[SupportedOSPlatform("windows")]
public static class CaptureModule
{
    public static IServiceCollection AddCapture(this IServiceCollection services)
    {
        services.AddSingleton<ICaptureService, ScreenCaptureService>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<IKeyboardInputService, KeyboardInputService>();
        services.AddSingleton<IMachineIdentity, RegistryMachineIdentity>();
        return services;
    }
}
