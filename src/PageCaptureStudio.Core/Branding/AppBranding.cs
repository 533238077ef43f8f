using System.Text.Json;

namespace PageCaptureStudio.Core.Branding;

/// <summary>
/// Product name, tagline and the addresses the app talks to, read from branding.json in the app-data
/// folder so a reseller can rebrand the app without rebuilding it.
/// </summary>
public sealed class AppBranding
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The branding every part of the app reads. LoadOrDefault replaces it, so the values in
    /// branding.json reach paths, services and views alike.
    /// </summary>
    public static AppBranding Default { get; private set; } = new();

    public string ProductName { get; set; } = "Page Capture Studio";
    public string ShortName { get; set; } = "PageCaptureStudio";
    public string Tagline { get; set; } = "Capture every page of a document on screen into one tidy PDF.";
    /// <summary>Blank until whoever ships the app sets it in branding.json.</summary>
    public string PurchaseUrl { get; set; } = string.Empty;
    /// <summary>Blank means no activation server: activation is accepted on this PC.</summary>
    public string? ActivationApiUrl { get; set; }
    /// <summary>Blank means no update feed; the update check then reports it is not configured.</summary>
    public string? UpdateFeedUrl { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults. Either way the result becomes Default.
    /// </summary>
    public static AppBranding LoadOrDefault(string path)
    {
        AppBranding branding;
        try
        {
            branding = File.Exists(path)
                ? JsonSerializer.Deserialize<AppBranding>(File.ReadAllText(path), Json) ?? new AppBranding()
                : new AppBranding();
        }
        catch (Exception)
        {
            branding = new AppBranding();
        }
        Default = branding;
        return branding;
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
}
