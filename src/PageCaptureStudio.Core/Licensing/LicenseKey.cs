using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace PageCaptureStudio.Core.Licensing;

/// <summary>
/// Offline licence keys: base64url(JSON payload) + "." + base64url(ECDSA P-256 / SHA-256 signature).
/// Only the public key is in the app, so keys can be checked here but only issued by the seller.
/// </summary>
public static class LicenseKey
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3D0bJ/cIyqGVFkQy79PO5Yc5abrRroSZIv9rZ4CZjAdljFMEqDxcgthEPpXYn3B3wuK/etK9G74UnVIN8BJcng==";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Whitespace is ignored, so a key pasted across lines still verifies.</summary>
    public static bool TryVerifyEntitlement(string key, [NotNullWhen(true)] out LicensePayload? payload, out string? error)
    {
        payload = null;
        var compact = new string((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = compact.Split('.');
        byte[] body, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            body = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            error = "This doesn't look like a license key. Paste the whole key from your email.";
            return false;
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256))
        {
            error = "This license key is not valid.";
            return false;
        }

        try { payload = JsonSerializer.Deserialize<LicensePayload>(body, Json); }
        catch (JsonException) { payload = null; }
        if (payload is null || string.IsNullOrWhiteSpace(payload.Email))
        {
            error = "This license key has no owner.";
            payload = null;
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Keeps only the key's first and last four characters.</summary>
    public static string Mask(string? key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        return key.Length <= 8 ? new string('•', key.Length) : $"{key[..4]}••••{key[^4..]}";
    }

    /// <summary>Upper-case letters and digits only, so grouped and plain forms of an id compare equal.</summary>
    public static string? NormalizeId(string? id)
        => id is null ? null : new string(id.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
