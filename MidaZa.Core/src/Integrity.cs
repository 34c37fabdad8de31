/*
 * Computes lowercase hex SHA-256 digests and checks content against an expected digest.
 * HashesEqual requires exactly 64 hex characters after trimming, so a null, short or non-hex value
 * is false before any hashing. The final comparison ignores case, so an uppercase expected digest
 * still matches.
 */
using System.Security.Cryptography;

namespace MidaZa.Core;

public static class Integrity
{
    public static string Sha256Hex(byte[] content)
    {
        var hash = SHA256.HashData(content);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Sha256Hex(string utf8Text)
    {
        return Sha256Hex(System.Text.Encoding.UTF8.GetBytes(utf8Text));
    }

    public static bool HashesEqual(string expectedHex, byte[] content)
    {
        var normalized = (expectedHex ?? "").Trim();
        if (normalized.Length != 64)
        {
            return false;
        }

        foreach (var ch in normalized)
        {
            var hex = ch is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }

        return string.Equals(Sha256Hex(content), normalized, StringComparison.OrdinalIgnoreCase);
    }
}
