/*
 * Registers each infrastructure service as a singleton. AppPaths uses its default locations. The
 * log factory makes sure the app data and log folders exist before it builds the file logger.
 */
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

public static class InfrastructureModule
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<AppPaths>(_ => new AppPaths());
        // Resolving the log first resolves AppPaths; since both are singletons, the folder
        // creation runs only once, the first time the log is requested.
        services.AddSingleton<IAppLog>(sp =>
        {
            var p = sp.GetRequiredService<AppPaths>();
            p.EnsureAppDataFolders();
            return new FileAppLog(p.AppLogFolder);
        });
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IActivationClient, HttpActivationClient>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IStorageService, StorageService>();
        services.AddSingleton<ISessionService, SessionService>();
        services.AddSingleton<IRecoveryService, RecoveryService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IImageComparisonService, ImageComparisonService>();
        return services;
    }
}
