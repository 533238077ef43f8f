/*
 * Appends timestamped lines to one file per local calendar day and can build a plain-text report
 * of environment details followed by the last lines of the newest log. Each write opens the file,
 * appends and closes it while holding a lock. Any failure during a write is swallowed. The report
 * reads whichever app-*.log file was written most recently.
 */
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Simple daily-rolling text log so non-technical users can still hand over diagnostics if something
/// goes wrong. Plus a convenience method that assembles a diagnostic report
/// (system info + recent log tail).
/// </summary>
public sealed class FileAppLog : IAppLog
{
    private readonly string _folder;
    private readonly object _sync = new();

    public FileAppLog(string logFolder)
    {
        _folder = logFolder;
        // The folder is created up front so the first write never hits a missing directory; an
        // invalid path throws here rather than later.
        Directory.CreateDirectory(_folder);
    }

    public string LogFolder => _folder;

    public void Debug(string message) => Write("DEBUG", message, null);
    public void Info(string message) => Write("INFO", message, null);
    public void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        // A line is the local time to the millisecond, the level in brackets, then the message; an
        // exception adds only its type name and message, with no stack trace.
        var line = new System.Text.StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(message);
        if (ex != null) line.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);

        // The file name comes from the date at each write, so logging rolls over to a new file at
        // midnight without keeping any state.
        var file = Path.Combine(_folder, $"app-{DateTime.Now:yyyy-MM-dd}.log");
        try
        {
            // The lock belongs to this instance only, so two FileAppLog objects on the same folder
            // are not serialised against each other.
            lock (_sync) File.AppendAllText(file, line + Environment.NewLine);
        }
        catch
        {
            // Logging must never take the app down.
        }
    }

    /// <summary>Builds a human-friendly diagnostic report users can attach to a support ticket.</summary>
    public string BuildDiagnosticReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Product: {AppBranding.Default.ProductName}");
        sb.AppendLine($"Version: {typeof(FileAppLog).Assembly.GetName().Version}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"64-bit process: {Environment.Is64BitProcess}");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine($"Processors: {Environment.ProcessorCount}");
        // Integer division truncates to whole megabytes, so 157,286,400 bytes shows as 150 MB.
        sb.AppendLine($"Working set: {Environment.WorkingSet / (1024 * 1024)} MB");
        sb.AppendLine($"Log folder: {_folder}");
        sb.AppendLine();
        sb.AppendLine("--- Recent log tail ---");
        try
        {
            // The newest file is picked by last write time, not by the date in its name.
            var latest = new DirectoryInfo(_folder).GetFiles("app-*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (latest != null)
            {
                // The whole file is read into memory and then only the last 40 lines are kept;
                // with 10 lines Math.Max clamps the skip to 0, so all 10 appear.
                var tail = File.ReadLines(latest.FullName).ToArray();
                foreach (var l in tail.Skip(Math.Max(0, tail.Length - 40))) sb.AppendLine(l);
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(could not read log tail: {ex.Message})");
        }
        return sb.ToString();
    }
}
