/*
 * Builds PKCE values: a random code verifier, then its S256 challenge, which must be computed from
 * that same verifier string.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MusicNowPlaying;

internal static class PkceHelper
{
    public static string GenerateCodeVerifier()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";
        // 128 characters is the longest verifier PKCE permits, each drawn uniformly from its
        // unreserved set.
        var result = new char[128];
        for (int i = 0; i < result.Length; i++)
            result[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(result);
    }

    public static string GenerateCodeChallenge(string codeVerifier)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(codeVerifier));
        var base64 = Convert.ToBase64String(hashBytes);
        // Rewrites standard base64 as unpadded base64url: the 32 hash bytes give 44 characters
        // ending in one '=', leaving 43.
        return Regex.Replace(Regex.Replace(Regex.Replace(base64, "\\+", "-"), "\\/", "_"), "=+$", "");
    }
}
