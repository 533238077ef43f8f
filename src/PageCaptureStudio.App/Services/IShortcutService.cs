namespace PageCaptureStudio.App.Services;

/// <summary>System-wide hot keys, active while another program is in front.</summary>
public interface IShortcutService
{
    /// <summary>Registers a shortcut such as "Ctrl+Shift+Space"; one that cannot be registered is logged and skipped.</summary>
    void Register(string shortcut, Action action);
    void UnregisterAll();
}
