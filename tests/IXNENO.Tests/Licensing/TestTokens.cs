using System.Security.Cryptography;
using System.Text;

namespace IXNENO.Tests.Licensing;

/// <summary>
/// Builds tokens in the two-part shape LicenseToken.Verify reads, signed with a key the test makes
/// itself. The product's own signing key is never used: such tokens are "wrongly signed" for the
/// embedded verification key.
/// </summary>
internal static class TestTokens
{
    public static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static string Sign(ECDsa key, string payloadJson,
        DSASignatureFormat format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
    {
        string payload = B64Url(Encoding.UTF8.GetBytes(payloadJson));
        byte[] sig = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, format);
        return payload + "." + B64Url(sig);
    }
}
