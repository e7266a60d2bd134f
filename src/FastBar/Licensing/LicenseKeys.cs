using System.Security.Cryptography;
using System.Text;

namespace FastBar.Licensing;

/// <summary>
/// FastBar license-key helpers. <c>Normalize</c> keeps only letters and digits,
/// upper-cased. <c>Hash</c> is the hex SHA-256 of "fastbar-license:" + the
/// normalized key. <c>Tail</c> shows the last five normalized characters.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Null reads as empty, so Hash and Tail never throw on a null key.
    /// </summary>
    public static string Normalize(string key) =>
        new string((key ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("fastbar-license:" + Normalize(key))));

    public static string Tail(string key)
    {
        string n = Normalize(key);
        // Only keys longer than five characters get the ellipsis, e.g. "ABCDEFG" shows "…CDEFG"
        // and "ABC" stays "ABC".
        return n.Length > 5 ? "…" + n[^5..] : n;
    }
}
