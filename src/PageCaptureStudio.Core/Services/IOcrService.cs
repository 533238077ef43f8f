/*
 * Text recognition over an image file in one of the installed languages, with an availability
 * check.
 */
namespace PageCaptureStudio.Core.Services;

public interface IOcrService
{
    bool IsAvailable { get; }
    IReadOnlyList<string> InstalledLanguages { get; }
    Task<string> RecognizeAsync(string imagePath, string language, CancellationToken ct = default);
}
