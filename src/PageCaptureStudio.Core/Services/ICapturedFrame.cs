using PageCaptureStudio.Core.Licensing;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.Core.Services;

/// <summary>One grabbed image of the capture region.</summary>
public interface ICapturedFrame : IDisposable
{
    int Width { get; }
    int Height { get; }
    /// <summary>64-bit perceptual hash of the frame as grabbed (without any watermark).</summary>
    ulong PerceptualHash { get; }
    /// <summary>True when the frame is (nearly) one flat colour.</summary>
    bool IsBlank { get; }
    /// <summary>Saves the frame; a watermark, when given, is drawn on the saved image only.</summary>
    Task SaveAsync(string path, ImageFormat format, int quality, WatermarkOptions? watermark);
    /// <summary>Saves a JPEG thumbnail that fits in maxSize × maxSize.</summary>
    Task SaveThumbnailAsync(string path, int maxSize);
}
