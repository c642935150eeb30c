/*
 * Checks LicenseToken.Verify on tokens built by TestTokens. A correctly signed token yields its
 * parsed fields. Each malformed, altered, wrongly encoded or wrongly signed variant yields null
 * rather than an exception.
 */
using System.Security.Cryptography;
using IXNENO.Licensing;
using Xunit;

namespace IXNENO.Tests.Licensing;

public class LicenseTokenTests
{
    /// <summary>
    /// In this payload status is a number, expires_at has no offset, and started carries +02:00.
    /// These let the string-field and date rules below be checked.
    /// </summary>
    private const string Payload =
        "{\"typ\":\"trial\",\"key\":\"K\",\"nonce\":\"N\",\"mach\":\"M\",\"status\":5," +
        "\"expires_at\":\"2030-01-02T03:04:05\",\"started\":\"2030-01-02T05:04:05+02:00\"}";

    [Fact]
    public void A_token_signed_by_the_given_key_verifies_and_its_fields_are_read()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var p = LicenseToken.Verify(TestTokens.Sign(key, Payload), key.ExportParameters(false));

        Assert.NotNull(p);
        Assert.Equal(("trial", "K", "N", "M"), (p.Typ, p.Key, p.Nonce, p.Machine));
        Assert.Null(p.Status); // a number is not a string field
        // No offset is taken as UTC; an offset is converted to UTC.
        var utc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.Equal(utc, p.ExpiresUtc);
        Assert.Equal(DateTimeKind.Utc, p.ExpiresUtc.Value.Kind);
        // 05:04:05 at +02:00 is 03:04:05 UTC, so StartedUtc is the same instant as the offset-free
        // expiry.
        Assert.Equal(utc, p.StartedUtc);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("empty")]
    [InlineData("no dot")]
    [InlineData("three parts")]
    [InlineData("bad base64")]
    [InlineData("signed by another key")]
    [InlineData("tampered payload")]
    [InlineData("DER signature")]
    [InlineData("signed, not JSON")]
    public void Malformed_tampered_and_wrongly_signed_tokens_give_null(string kind)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string good = TestTokens.Sign(key, Payload);
        // Splitting a good token gives its base64url payload and signature, from which the broken
        // shapes are assembled.
        string body = good.Split('.')[0], sig = good.Split('.')[1];

        // "bad base64" uses a one-character signature, a length base64url cannot have. "tampered
        // payload" swaps K for L but keeps the old signature. "DER signature" signs correctly but
        // in DER form, which Verify refuses, unlike the fixed-field encoding TestTokens uses by
        // default.
        string token = kind switch
        {
            "null" => null,
            "empty" => "",
            "no dot" => body,
            "three parts" => good + "." + sig,
            "bad base64" => body + ".a",
            "signed by another key" => good,
            "tampered payload" => TestTokens.B64Url(System.Text.Encoding.UTF8.GetBytes(Payload.Replace("\"K\"", "\"L\""))) + "." + sig,
            "DER signature" => TestTokens.Sign(key, Payload, DSASignatureFormat.Rfc3279DerSequence),
            "signed, not JSON" => TestTokens.Sign(key, "not json"),
            _ => throw new ArgumentException(kind),
        };
        // Every case is checked against the test key, which would accept the untouched token,
        // except the wrongly signed one: the embedded product key refuses a test-key signature.
        var verifyKey = kind == "signed by another key" ? LicenseToken.DefaultKey : key.ExportParameters(false);

        Assert.Null(LicenseToken.Verify(token, verifyKey));
    }
}
