/*
 * Holds the fixed help steps for the Help page and a command that copies a diagnostic report to
 * the clipboard, reporting success or failure through Message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.Infrastructure;

namespace PageCaptureStudio.App.ViewModels;

public sealed partial class HelpViewModel(IAppLog log) : ObservableObject
{
    private readonly IAppLog _log = log;

    /// <summary>
    /// Plain text with embedded newlines, so each numbered step starts on its own line.
    /// </summary>
    public string HelpText { get; } =
        "1. On Home, choose Automatic, Manual or Timed capture.\n" +
        "2. In the wizard, select the screen region that shows the document and, for automatic capture, " +
        "the window that turns the page and the key that does it. Run a test, then start.\n" +
        "3. Automatic capture presses the key after each page and stops at the end of the document " +
        "(when the page stops changing), at the page limit or at the time limit. Manual capture takes a " +
        "page on the manual-capture shortcut; timed capture takes one at each interval.\n" +
        "4. The floating controller pauses, resumes, skips or stops a run; the emergency-stop shortcut " +
        "stops it from any program. Both shortcuts are set in Settings.\n" +
        "5. On Review, reorder, rotate, rename or delete pages and remove duplicates, then export to PDF " +
        "or images.";

    [ObservableProperty]
    private string _message = string.Empty;

    [RelayCommand]
    private void CopyDiagnostics()
    {
        // IAppLog is registered as FileAppLog (InfrastructureModule), which builds the report.
        string report = ((FileAppLog)_log).BuildDiagnosticReport();
        try
        {
            // The clipboard can be held by another program.
            System.Windows.Clipboard.SetText(report);
            Message = "Diagnostic report copied — paste it into your support request.";
        }
        catch
        {
            // Any failure from SetText lands here; the report is not kept, so a retry builds it
            // again.
            Message = "Couldn't copy the report; please try again.";
        }
    }
}
