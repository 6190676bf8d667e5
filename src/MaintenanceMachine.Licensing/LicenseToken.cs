using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RaldaVio;

/// <summary>License token verification. base64url(JSON payload) "." base64url(64-byte ECDSA
/// SHA-256 signature), SPKI public key. We verify the exact bytes that were signed rather than
/// re-serializing.</summary>
public static class LicenseToken
{
    /// <param name="keysByKid">kid to SPKI-base64 public key</param>
    /// <returns>payload, or null with error = one of bad_signature | bad_public_key | stale_kid | malformed</returns>
    public static LicensePayload? Verify(string token, IReadOnlyDictionary<string, string> keysByKid, out string? error)
    {
        if (!Split(token, out var body, out var sig, out error)) return null;
        string kid;
        // The kid comes from the still-unverified body only to choose a key; the other overload
        // checks the signature with it.
        try { kid = JsonSerializer.Deserialize<LicensePayload>(body)?.Kid ?? ""; }
        catch (JsonException) { error = "malformed"; return null; }
        // An empty or unknown kid is reported as stale_kid, not malformed.
        if (kid == "" || !keysByKid.TryGetValue(kid, out var key)) { error = "stale_kid"; return null; }
        return Verify(token, key, out error);
    }

    public static LicensePayload? Verify(string token, string publicKeySpkiBase64, out string? error)
    {
        if (!Split(token, out var body, out var sig, out error)) return null;

        using var ecdsa = ECDsa.Create();
        try { ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _); }
        catch (CryptographicException) { error = "bad_public_key"; return null; }

        // VerifyData defaults to the fixed 64-byte r||s signature form, which is why Split rejects
        // any other length.
        if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
        {
            error = "bad_signature";
            return null;
        }
        try
        {
            var p = JsonSerializer.Deserialize<LicensePayload>(body);
            if (p is null || string.IsNullOrEmpty(p.Exp)) { error = "malformed"; return null; }
            // A FormatException from this falls to the catch below as malformed.
            _ = p.ExpiresAt; // prove exp parses before anything downstream needs it
            return p;
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            error = "malformed";
            return null;
        }
    }

    private static bool Split(string token, out byte[] body, out byte[] sig, out string? error)
    {
        error = null;
        body = sig = Array.Empty<byte>();
        if (string.IsNullOrEmpty(token)) { error = "malformed"; return false; }
        int dot = token.IndexOf('.');
        // Exactly one dot, not at the start: "a.b" passes, ".b" and "a.b.c" are malformed; "a."
        // passes here and fails the length check as bad_signature.
        if (dot <= 0 || dot != token.LastIndexOf('.')) { error = "malformed"; return false; }
        try
        {
            body = FromBase64Url(token[..dot]);
            sig = FromBase64Url(token[(dot + 1)..]);
        }
        catch (FormatException) { error = "malformed"; return false; }
        if (sig.Length != 64) { error = "bad_signature"; return false; }
        return true;
    }

    /// <summary>Cheap parse of the payload only, no key needed and no signature check.</summary>
    public static LicensePayload? Peek(string? token)
    {
        // Only the first segment is decoded, so the result is unverified and any later segments
        // are ignored.
        try { return token is null ? null : JsonSerializer.Deserialize<LicensePayload>(FromBase64Url(token.Split('.')[0])); }
        catch { return null; }
    }

    public static byte[] FromBase64Url(string s)
    {
        var b = new StringBuilder(s.Replace('-', '+').Replace('_', '/'));
        while (b.Length % 4 != 0) b.Append('=');
        return Convert.FromBase64String(b.ToString());
    }
}
