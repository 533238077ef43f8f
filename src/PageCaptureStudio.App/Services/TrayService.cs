using System.Media;
using System.Windows.Forms;

namespace PageCaptureStudio.App.Services;

/// <summary>The notification-area icon: Open / Exit menu and balloon messages.</summary>
public sealed class TrayService : INotificationService, IDisposable
{
    private NotifyIcon? _icon;
    private bool _sound;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public void Initialize(string productName)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        _icon = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = productName,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void SetSoundEnabled(bool enabled) => _sound = enabled;

    public void ShowTrayIcon(bool visible)
    {
        if (_icon is not null) _icon.Visible = visible;
    }

    public void Info(string title, string message)
    {
        if (_icon is null) return;
        // A balloon shows only from a visible icon.
        _icon.Visible = true;
        _icon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
        if (_sound) SystemSounds.Asterisk.Play();
    }

    /// <summary>
    /// Runs more than once: App.OnExit calls it, then the container, once for each of the two
    /// registrations that hand out this instance.
    /// </summary>
    public void Dispose()
    {
        _icon?.ContextMenuStrip?.Dispose();
        _icon?.Dispose();
        _icon = null;
    }
}
