/*
 * Drives the license service from a fresh TestHost per test and checks the daily allowance of the
 * Free plan, how that allowance is stored, the watermark on Free captures and the refusal of bad
 * keys. LoadAsync must run before any other call, because the usage count and key come from the
 * stored license file. Restart.On builds a second host over the same app-data folder, so a
 * relaunch can be tested.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;
using Xunit;

namespace PageCaptureStudio.Tests;

/// <summary>No valid key exists, so these reach only the Free plan and the refusals.</summary>
public sealed class LicenseTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<ILicenseService> LoadedLicense(TestHost host)
    {
        var license = host.Get<ILicenseService>();
        await license.LoadAsync();
        return license;
    }

    [Fact]
    public async Task Free_plan_allows_ten_captures_a_day_then_refuses_with_its_reason()
    {
        var license = await LoadedLicense(_host);
        Assert.False(license.IsPro);

        // Ten calls use up the allowance, so the eleventh is refused, and its reason must name the
        // limit "10".
        for (int i = 0; i < 10; i++) Assert.True(license.TryConsumeCapture(out _));
        Assert.False(license.TryConsumeCapture(out var reason));

        Assert.Contains("10", reason);
        Assert.Equal(0, license.CapturesRemainingToday);
        // The count is stored, so a restart the same day does not give the captures back.
        using var again = Restart.On(_host);
        Assert.Equal(0, (await LoadedLicense(again)).CapturesRemainingToday);
    }

    [Fact]
    public async Task A_count_from_another_day_counts_as_zero()
    {
        _host.Paths.EnsureAppDataFolders();
        // The stored count is the full 10, but its date is long past. If the date were ignored,
        // nothing would remain, so the test expects the whole allowance back.
        File.WriteAllText(_host.Paths.LicenseFilePath, """{ "Usage": { "Date": "2000-01-01", "Count": 10 } }""");

        var license = await LoadedLicense(_host);

        Assert.Equal(10, license.CapturesRemainingToday);
        Assert.True(license.TryConsumeCapture(out _));
    }

    [Fact]
    public async Task Free_captures_get_the_watermark()
    {
        var license = await LoadedLicense(_host);

        var mark = license.WatermarkForNewCaptures();

        Assert.NotNull(mark);
        Assert.Contains(AppBranding.Default.ProductName, mark.Text);
    }

    [Fact]
    public async Task Malformed_and_tampered_keys_are_refused_and_nothing_is_stored()
    {
        var license = await LoadedLicense(_host);
        Assert.True(license.TryConsumeCapture(out _)); // writes license.json
        // The key has the right shape, a Base64Url JSON payload and a dot followed by 64 random
        // bytes as the signature, but it cannot verify. The first key has no such shape at all,
        // which is why the two messages differ.
        var payload = Base64Url(Encoding.UTF8.GetBytes("""{"Email":"someone@example.com"}"""));
        var tampered = payload + "." + Base64Url(RandomNumberGenerator.GetBytes(64));

        var malformed = await license.ActivateAsync("not a licence key");
        var forged = await license.ActivateAsync(tampered);

        Assert.False(malformed.Success);
        Assert.Contains("doesn't look like a license key", malformed.Message);
        Assert.False(forged.Success);
        Assert.Contains("not valid", forged.Message);
        Assert.False(license.IsPro);
        Assert.False(forged.State.IsPro);
        // The file exists because of the capture consumed above. A null Key shows that neither
        // attempt stored anything.
        using var stored = JsonDocument.Parse(File.ReadAllText(_host.Paths.LicenseFilePath));
        Assert.Equal(JsonValueKind.Null, stored.RootElement.GetProperty("Key").ValueKind);
    }

    /// <summary>
    /// This is standard Base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
    /// For example, 64 bytes encode to 88 characters ending in "==", which are trimmed to 86.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
