using PageCaptureStudio.Core.Imaging;

namespace PageCaptureStudio.Core.Services;

public interface IImageComparisonService
{
    /// <summary>Compares two 64-bit perceptual hashes.</summary>
    FrameComparison Compare(ulong a, ulong b);
}
