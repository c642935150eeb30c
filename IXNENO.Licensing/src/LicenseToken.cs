/*
 * Checks a two-part token against a P-256 public key and reads its JSON fields. The token is a
 * base64url payload and a base64url signature joined by one dot. The signature covers the payload
 * text exactly as it appears before the dot, not its decoded bytes. Verify returns null for any
 * malformed, badly signed or unparsable token, so callers see null rather than an exception.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IXNENO.Licensing;

/// <summary>
/// Payload fields read from a signed licence token.
/// </summary>
internal sealed class TokenPayload
{
    /// <summary>
    /// Each field stays null when the JSON lacks the property or holds a non-string value there.
    /// </summary>
    public string Typ;
    public string Key;
    public string Instance;
    public string Status;
    public string Nonce;
    public string Machine;
    public string Channel;
    public DateTime? ExpiresUtc;
    public DateTime? StartedUtc;
}

/// <summary>
/// Tiny self-contained ECDSA P-256 token verifier.
/// </summary>
internal static class LicenseToken
{
    internal const string PublicX = "TxtqlQWkfmJrBLkOjttxI00RFE-Lb3cSff0E_6DT4cc";
    internal const string PublicY = "4EBdWVq0KhozHRG52DiyVhi40pJ0931Vh0FD2AlEtOo";

    /// <summary>
    /// Builds new parameters from the embedded coordinates on every read.
    /// </summary>
    internal static ECParameters DefaultKey
    {
        get { return KeyFrom(PublicX, PublicY); }
    }

    internal static ECParameters KeyFrom(string x, string y)
    {
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = FromB64Url(x), Y = FromB64Url(y) },
        };
    }

    internal static byte[] FromB64Url(string s)
    {
        // Maps the URL-safe alphabet back to standard base64 and restores the stripped padding. A
        // 43-character input has remainder 3, gains one "=" and decodes to 32 bytes. Remainder 1
        // gets no padding, so Convert.FromBase64String throws.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    internal static TokenPayload Verify(string token, ECParameters publicKey)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) { return null; }
            var parts = token.Split('.');
            // Exactly one dot is required, so a three-part token is rejected.
            if (parts.Length != 2) { return null; }

            var sigBytes = FromB64Url(parts[1]);
            using (var ecdsa = ECDsa.Create(publicKey))
            {
                // The fixed-field format expects r followed by s, 32 bytes each for P-256, not a
                // DER-encoded signature.
                if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(parts[0]),
                    sigBytes, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return null;
                }
            }

            // The payload is decoded and parsed only after the signature has matched.
            using (var doc = JsonDocument.Parse(FromB64Url(parts[0])))
            {
                JsonElement root = doc.RootElement;
                return new TokenPayload
                {
                    Typ = Str(root, "typ"),
                    Key = Str(root, "key"),
                    Instance = Str(root, "instance"),
                    Status = Str(root, "status"),
                    Nonce = Str(root, "nonce"),
                    Machine = Str(root, "mach"),
                    Channel = Str(root, "channel"),
                    ExpiresUtc = Date(root, "expires_at"),
                    StartedUtc = Date(root, "started"),
                };
            }
        }
        catch (Exception)
        {
            // Bad base64, an unusable key and malformed JSON all end here as null.
            return null;
        }
    }

    private static string Str(JsonElement e, string n)
    {
        JsonElement v;
        // Only JSON strings count; numbers, booleans and nulls read as missing.
        if (!e.TryGetProperty(n, out v) || v.ValueKind != JsonValueKind.String) { return null; }
        return v.GetString();
    }

    private static DateTime? Date(JsonElement e, string n)
    {
        var s = Str(e, n);
        DateTime dt;
        // Parsing uses the invariant culture. A date without an offset is taken as UTC, one with
        // an offset is converted to UTC, and text that will not parse gives null rather than
        // failing the token.
        if (string.IsNullOrEmpty(s)
            || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
        {
            return null;
        }
        return dt;
    }
}
