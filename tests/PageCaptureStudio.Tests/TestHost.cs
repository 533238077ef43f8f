using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using PageCaptureStudio.Infrastructure;
using PageCaptureStudio.Pdf;
using PageCaptureStudio.Stubs;

// AppBranding.Default is process-wide and some tests replace it, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PageCaptureStudio.Tests;

/// <summary>
/// The container as App.ConfigureServices builds it (AddInfrastructure, AddPdf), with the desktop
/// stand-ins in place of AddCapture and AppPaths pointed at a temp folder.
/// </summary>
public sealed class TestHost : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "pcs-tests", Guid.NewGuid().ToString("N"));
    public AppPaths Paths { get; }
    public ServiceProvider Services { get; }

    public TestHost(Action<IServiceCollection>? configure = null)
    {
        Paths = new AppPaths(Path.Combine(Root, "storage"), Path.Combine(Root, "appdata"));
        var services = new ServiceCollection();
        services.AddInfrastructure();
        services.AddPdf();
        services.AddStandIns();
        services.AddSingleton(Paths);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A page with a heading bar and a few lines of "text" that differ with the seed.</summary>
    public static Bitmap DrawPage(int width, int height, int seed)
    {
        var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        var rnd = new Random(seed);
        g.FillRectangle(Brushes.DarkBlue, 10, 10, width - 20, height / 8);
        for (int y = height / 4; y < height - 20; y += 14)
            g.FillRectangle(Brushes.Black, 10 + rnd.Next(20), y, rnd.Next(width / 3, width - 40), 6);
        return bmp;
    }

    public void Dispose()
    {
        Services.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
