/*
 * Fetches a JSON feed from the branding's update URL and compares its version with the entry
 * assembly's version. Every failure, including a bad URL, timeout, cancellation or empty feed,
 * comes back as a result with CheckSucceeded false and a message rather than an exception. Both
 * versions pass through ParseVersion, so unparsable text compares as 0.0.0.
 */
using System.Net.Http.Json;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Self-contained-EXE update checker. Queries the configured HTTPS feed and reports
/// whether a newer version is available. Never auto-downloads; every result carries the outcome.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IAppLog _log;

    public UpdateService(IAppLog log) => _log = log;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var url = AppBranding.Default.UpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateCheckResult { CheckSucceeded = false, ErrorMessage = "Update feed URL is not configured (HTTPS required)." };
        }

        try
        {
            // A new client per check, disposed afterwards; hitting the 15-second timeout throws
            // into the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"{AppBranding.Default.ShortName}/{CurrentVersion()}");
            var feed = await http.GetFromJsonAsync<UpdateFeed>(url, JsonUtil.Options, ct).ConfigureAwait(false);
            // A missing or blank version is reported as invalid instead of being compared.
            if (feed is null || string.IsNullOrWhiteSpace(feed.Version))
                return new UpdateCheckResult { CheckSucceeded = false, ErrorMessage = "Update feed was empty or invalid." };

            var latest = ParseVersion(feed.Version);
            var current = ParseVersion(CurrentVersion());
            return new UpdateCheckResult
            {
                CheckSucceeded = true,
                UpdateAvailable = latest > current,
                LatestVersion = feed.Version,
                ReleaseNotes = feed.Notes,
                DownloadUrl = feed.Url
            };
        }
        catch (Exception ex)
        {
            _log.Warn("Update check failed.", ex);
            return new UpdateCheckResult { CheckSucceeded = false, ErrorMessage = ex.Message };
        }
    }

    private static string CurrentVersion() =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    private static Version ParseVersion(string raw)
    {
        // Strips every leading v or V, then whitespace, so v1.4.0 parses as 1.4.0;
        // Version.TryParse needs two to four numeric parts, so 2 or 1.0-beta fall back to 0.0.0.
        raw = raw.TrimStart('v', 'V').Trim();
        return Version.TryParse(raw, out var v) ? v : new Version(0, 0, 0);
    }

    /// <summary>Feed shape served by the update endpoint.</summary>
    private sealed class UpdateFeed
    {
        public string? Version { get; set; }
        public string? Notes { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
    }
}
