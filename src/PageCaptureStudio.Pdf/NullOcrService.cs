/*
 * Implements the OCR service as permanently unavailable: it lists no installed languages, and
 * recognition completes at once with an empty string without reading the image.
 */
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Pdf;

public sealed class NullOcrService : IOcrService
{
    public bool IsAvailable => false;
    public IReadOnlyList<string> InstalledLanguages { get; } = Array.Empty<string>();

    public Task<string> RecognizeAsync(string imagePath, string language, CancellationToken ct = default)
        => Task.FromResult(string.Empty);
}
