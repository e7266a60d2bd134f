/*
 * Issues and checks offline license tokens. Sign serializes the claims record to UTF-8 JSON,
 * base64url-encodes it, signs the ASCII of that encoded text with ECDSA over SHA-256, and appends
 * the base64url signature after a dot. Verify splits at the first dot, checks the signature
 * against the embedded public key, and only then deserializes the claims. Both directions share
 * the base64url helpers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastBar.Licensing;

/// <summary>The license claims.</summary>
public sealed record LicenseTokenPayload(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("licenseId")] long LicenseId,
    [property: JsonPropertyName("keyTail")] string KeyTail,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("created")] string Created,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("validUntil")] DateTimeOffset ValidUntil,
    [property: JsonPropertyName("expires")] string Expires);

/// <summary>
/// Signed offline license tokens: <c>base64url(json).base64url(signature)</c>,
/// ECDSA with SHA-256 over the ASCII payload part.
/// </summary>
public static class LicenseToken
{
    // ECDSA P-256 public key (SubjectPublicKeyInfo, base64).
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJDVKDaSrIJJsWykBWcy7/ADdzuDP0irUeZrOZt0ii6Lg8lcb/WmDWvuwTLpIDqr5B6MYyqPY7pMSzs0WBC3ZSA==";

    public static string Sign(LicenseTokenPayload payload, ECDsa privateKey)
    {
        var payloadPart = ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the encoded text rather than the raw JSON, so Verify can check the
        // exact characters it receives before decoding anything.
        var signature = privateKey.SignData(System.Text.Encoding.ASCII.GetBytes(payloadPart), HashAlgorithmName.SHA256);
        return payloadPart + "." + ToBase64Url(signature);
    }

    /// <summary>Returns the claims when the signature checks out, otherwise null.</summary>
    public static LicenseTokenPayload? Verify(string token)
    {
        int dot = token?.IndexOf('.') ?? -1;
        // A null token, a token with no dot, or a dot at index 0 (an empty payload) yields null.
        if (token is null || dot <= 0) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            var payloadPart = token[..dot];
            // Everything after the first dot is treated as the signature; a malformed part throws
            // FormatException, which is caught below.
            if (!ec.VerifyData(System.Text.Encoding.ASCII.GetBytes(payloadPart), FromBase64Url(token[(dot + 1)..]), HashAlgorithmName.SHA256))
                return null;
            return JsonSerializer.Deserialize<LicenseTokenPayload>(FromBase64Url(payloadPart));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        { return null; }
    }

    public static string PublicKeyBase64 => PublicKey;

    public static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 22 gets (4 - 2) % 4 = 2 '=' characters, and a length
        // divisible by 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
