/*
 * Registers the PDF exporter and the always-unavailable OCR service as singletons, returning the
 * collection so registrations can be chained.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Pdf;

[SupportedOSPlatform("windows")]
public static class PdfModule
{
    public static IServiceCollection AddPdf(this IServiceCollection services)
    {
        services.AddSingleton<IPdfExportService, PdfExportService>();
        services.AddSingleton<IOcrService, NullOcrService>();
        return services;
    }
}
