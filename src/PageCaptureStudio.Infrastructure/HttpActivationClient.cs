/*
 * Posts a licence key and machine id as JSON to activate and deactivate endpoints built from the
 * configured base URL, and turns the reply into an ActivationOutcome. When no URL is configured,
 * both calls succeed without touching the network. Any exception fails an activation but still
 * counts a deactivation as done. All instances share one static HttpClient.
 */
using System.Net.Http.Json;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Talks to the optional activation server to activate or release licence keys.
/// When no server is configured, activation is accepted locally. Activation errors
/// surface to the user; a failed release still releases the key locally.
/// </summary>
public sealed class HttpActivationClient : IActivationClient
{
    /// <summary>
    /// Being static, this client and its connection pool are reused across instances; a request
    /// slower than 12 seconds throws and is handled by the callers' catch blocks.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly IAppLog _log;

    public HttpActivationClient(IAppLog log) => _log = log;

    private static string? BaseUrl
    {
        get
        {
            var v = AppBranding.Default.ActivationApiUrl?.Trim();
            // Trailing slashes are stripped so that appending "/api/activate" never yields a
            // double slash.
            return string.IsNullOrWhiteSpace(v) ? null : v.TrimEnd('/');
        }
    }

    public async Task<ActivationOutcome> ActivateAsync(string key, string machineId, CancellationToken ct = default)
    {
        if (BaseUrl is null) return new ActivationOutcome(true, "Activated on this PC."); // no server configured => accept locally
        // The catch also covers timeouts, a body that isn't valid JSON and cancellation, so each
        // of these reaches the user as "couldn't reach the server".
        try { return await PostAsync(BaseUrl + "/api/activate", key, machineId, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log.Warn("Activation server unreachable.", ex);
            return new ActivationOutcome(false, "Couldn't reach the activation server. Check your internet connection and try again.");
        }
    }

    public async Task<ActivationOutcome> DeactivateAsync(string key, string machineId, CancellationToken ct = default)
    {
        if (BaseUrl is null) return new ActivationOutcome(true, "Released from this PC.");
        try { return await PostAsync(BaseUrl + "/api/deactivate", key, machineId, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _log.Warn("Deactivation server call failed; released locally.", ex);
            return new ActivationOutcome(true, "Released from this PC.");
        }
    }

    private static async Task<ActivationOutcome> PostAsync(string url, string key, string machineId, CancellationToken ct)
    {
        using var resp = await Http.PostAsJsonAsync(url, new { key, machineId }, ct).ConfigureAwait(false);
        var result = await resp.Content.ReadFromJsonAsync<Response>(Json, ct).ConfigureAwait(false);
        // Fields in the body win over the HTTP status. A 403 whose body says success is false with
        // message "Key in use" gives (false, "Key in use"). A body that is JSON null, or has no
        // message, falls back to the status code.
        var message = result?.Message ?? (resp.IsSuccessStatusCode ? "OK" : "Activation failed.");
        return new ActivationOutcome(result?.Success ?? resp.IsSuccessStatusCode, message);
    }

    /// <summary>
    /// Matching is case-insensitive, so lowercase "success" and "message" keys bind to these
    /// properties.
    /// </summary>
    private sealed record Response(bool Success, string Message);
}
