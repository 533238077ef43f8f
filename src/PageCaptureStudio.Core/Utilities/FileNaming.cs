namespace PageCaptureStudio.Core.Utilities;

public static class FileNaming
{
    /// <summary>Folder name of a new session: the sanitized name and the time, to the second.</summary>
    public static string SessionFolderName(string? name, DateTime now)
        => $"{Sanitize(name, "Session")}_{now:yyyy-MM-dd_HH-mm-ss}";

    /// <summary>For example ("page", 7, 4, "png") gives page_0007.png.</summary>
    public static string SequentialName(string prefix, int index, int digits, string extension)
        => $"{Sanitize(prefix, "page")}_{index.ToString().PadLeft(digits, '0')}.{extension}";

    /// <summary>Swaps characters that file names cannot hold for underscores; blank gives the fallback.</summary>
    public static string Sanitize(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var chars = value.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray();
        return new string(chars);
    }
}
