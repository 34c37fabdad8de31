/*
 * Generates PKCE values from cryptographic randomness as unpadded base64url. Byte lengths are
 * clamped, so the verifier is 43–86 characters and the state 22–43. The S256 challenge is the
 * SHA-256 of the verifier's ASCII bytes and is always 43 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace MidaZa.Core;

public static class Pkce
{
    /// <summary>Random URL-safe verifier (43–128 chars per RFC 7636; 43 by default).</summary>
    public static string CreateCodeVerifier(int byteLength = 32)
    {
        var bytes = RandomNumberGenerator.GetBytes(Math.Clamp(byteLength, 32, 64));
        return Base64Url(bytes);
    }

    public static string CreateState(int byteLength = 16)
    {
        var bytes = RandomNumberGenerator.GetBytes(Math.Clamp(byteLength, 16, 32));
        return Base64Url(bytes);
    }

    public static string ChallengeS256(string codeVerifier)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64Url(hash);
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
