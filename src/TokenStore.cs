using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MusicNowPlaying
{
    // Very small, intentionally simple persistence helper for the user's Spotify OAuth
    // refresh token. The token is protected with the Windows Data Protection API
    // (ProtectedData.Protect) in CurrentUser scope - only this same user account can
    // decrypt it again. Do not remove the DPAPI wrapping.
    internal static class TokenStore
    {
        /// <summary>
        /// One file beside the executable, shared by every Windows user of this install but
        /// decryptable only by the user who saved it; the folder must be writable.
        /// </summary>
        private static string TokenPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spotify_token.dat");

        /// <summary>
        /// Checks existence only: a file that fails to decrypt still counts here, while
        /// LoadRefreshToken returns null for it.
        /// </summary>
        public static bool HasToken() => File.Exists(TokenPath);

        public static void SaveRefreshToken(string token)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(token);
            // No extra entropy, so any process running as the same Windows user can unprotect it.
            byte[] protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            // Overwrites any previously saved token.
            File.WriteAllBytes(TokenPath, protectedBytes);
        }

        /// <summary>
        /// Returns the saved refresh token, or null if there is none. If the file exists but
        /// can't be decrypted (e.g. copied from another machine), returns null; the next
        /// successful link will overwrite it anyway.
        /// </summary>
        public static string? LoadRefreshToken()
        {
            if (!File.Exists(TokenPath))
            {
                return null;
            }
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(TokenPath);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return null;
            }
        }

        public static void DeleteToken()
        {
            try
            {
                if (File.Exists(TokenPath))
                {
                    File.Delete(TokenPath);
                }
            }
            catch
            {
                // Best effort; nothing sensible to do if it can't be removed.
            }
        }
    }
}
