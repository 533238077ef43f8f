using System.Numerics;
using PageCaptureStudio.Core.Imaging;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>Similarity of two 64-bit perceptual hashes: the share of bits they agree on.</summary>
public sealed class ImageComparisonService : IImageComparisonService
{
    public FrameComparison Compare(ulong a, ulong b) => new(1.0 - BitOperations.PopCount(a ^ b) / 64.0);
}
