/*
 * Backs the license screen: Refresh copies the license service's State (plan, machine ID, email,
 * masked key) and the free-quota counts into bindable properties. It runs once in the constructor,
 * again on RefreshAsync, and on every license Changed event. Because of this, Activate and
 * Deactivate only set a status message and rely on that event to repaint. CopyMachineId and Buy
 * use the clipboard and the system shell, and turn failures into a status message or an error
 * dialog.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>
/// The license / plan screen: shows the current plan, the required offline-activation
/// steps (copy this PC's Machine ID, buy, paste the key), and remaining free captures.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject, IRefreshable
{
    private readonly ILicenseService _license;
    private readonly IDialogService _dialogs;

    public LicenseViewModel(ILicenseService license, IDialogService dialogs)
    {
        _license = license;
        _dialogs = dialogs;
        // The handler is subscribed before the initial Refresh, so the screen is filled at
        // construction and kept current afterwards.
        _license.Changed += OnLicenseChanged;
        Refresh();
    }

    public string ProductName => AppBranding.Default.ProductName;
    public string Website => AppBranding.Default.PurchaseUrl;
    public string PriceText => "$5.00 per PC — one-time payment";

    // ------------------------------------------------------------------
    // Observable state
    // ------------------------------------------------------------------

    [ObservableProperty] private string _planName = "Free";
    [ObservableProperty] private bool _isPro;
    [ObservableProperty] private bool _isFree = true;
    [ObservableProperty] private string _machineId = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _maskedKey = string.Empty;
    [ObservableProperty] private string _usageText = string.Empty;
    [ObservableProperty] private string _keyInput = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Refresh is synchronous, so an already-completed task is returned for callers that await
    /// RefreshAsync.
    /// </summary>
    public Task RefreshAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    // The licence can also change outside this page's own Activate / Deactivate, and the
    // Changed event may be raised on a non-UI thread. Always repaint on the UI thread.
    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Refresh();
        else dispatcher.BeginInvoke(new Action(Refresh));
    }

    private void Refresh()
    {
        var state = _license.State;
        IsPro = state.IsPro;
        // IsFree is always the negation of IsPro, and both come from the same State snapshot.
        IsFree = !state.IsPro;
        PlanName = state.IsPro ? "Paid (Pro)" : "Free";
        MachineId = state.MachineId;
        Email = state.Email;
        MaskedKey = state.MaskedKey;
        // Free example: 2 remaining of a limit of 5 gives "2 of 5 screenshots left today ·
        // watermark on".
        UsageText = state.IsPro
            ? "Unlimited screenshots · no watermark"
            : $"{_license.CapturesRemainingToday} of {_license.FreeDailyLimit} screenshots left today · watermark on";
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task Activate()
    {
        // Empty or whitespace-only input is rejected without calling the service. Otherwise the
        // key is trimmed before activation.
        if (string.IsNullOrWhiteSpace(KeyInput))
        {
            StatusMessage = "Paste the license key from your email first.";
            return;
        }

        // This shows while ActivateAsync is pending. It is then replaced by the result message,
        // whether activation succeeded or not.
        StatusMessage = "Checking…";
        var result = await _license.ActivateAsync(KeyInput.Trim());
        StatusMessage = result.Message;
        // Once activated the screen refreshes itself via the Changed event.
        if (result.Success) KeyInput = string.Empty;
    }

    [RelayCommand]
    private async Task Deactivate()
    {
        // Declining the confirmation returns before the service is called, so the license is
        // untouched.
        if (!_dialogs.Confirm("Remove license", "Remove the paid license from this PC? You can re-activate with the same key later."))
            return;

        await _license.DeactivateAsync();
        // The status is set only after DeactivateAsync completes. The plan fields are repainted by
        // the Changed handler.
        StatusMessage = "License removed. This PC is back on the Free plan.";
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard.
            // Any exception becomes a manual-copy hint instead of propagating.
            System.Windows.Clipboard.SetText(MachineId);
            StatusMessage = "Machine ID copied — paste it on the purchase page.";
        }
        catch
        {
            StatusMessage = "Couldn't copy automatically — select the Machine ID and copy it manually.";
        }
    }

    [RelayCommand]
    private void Buy()
    {
        try
        {
            // UseShellExecute lets the OS open the purchase URL with its default handler. If that
            // fails, the URL is shown in an error dialog so it can be opened by hand.
            Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true });
        }
        catch
        {
            _dialogs.Error("Cannot open link", Website);
        }
    }
}
