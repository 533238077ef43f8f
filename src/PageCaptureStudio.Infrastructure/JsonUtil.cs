/*
 * Provides shared JSON options (indented, case-insensitive, nulls omitted, enums as strings), a
 * write that lands a file in full or not at all, and a read that treats a missing file as no data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PageCaptureStudio.Infrastructure;

internal static class JsonUtil
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Serialising into a sibling .tmp file leaves the existing file intact if writing fails
        // partway; FileMode.Create overwrites any leftover temp file.
        var tmp = path + ".tmp";
        await using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, value, Options, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        // An existing target is swapped out with File.Replace and a new one is moved into place; a
        // null backup name means no backup copy is kept.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken ct = default)
    {
        // A missing file returns default, which is null for reference types; malformed JSON throws
        // instead.
        if (!File.Exists(path)) return default;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false);
    }
}
