using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying;

/// <summary>
/// Serve an access token from memory (refreshing transparently when expired) instead of
/// re-reading the ProtectedData file for every request. Falls back to the stored refresh
/// token when the cache is missing or stale, persisting the rotated refresh token afterward.
/// </summary>
internal static class TwitchTokenCache
{
    /// <summary>
    /// Holds one access token per role, with an absolute UTC expiry.
    /// </summary>
    private sealed class Entry
    {
        public string? AccessToken;
        /// <summary>
        /// MinValue makes an entry without a set expiry count as expired.
        /// </summary>
        public DateTime ExpiresAt = DateTime.MinValue;
    }

    private static readonly object _cacheLock    = new();
    /// <summary>
    /// One gate covers all roles, so two callers never refresh with the same stored refresh token
    /// at the same time.
    /// </summary>
    private static readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Role keys are case-insensitive, matching how TwitchTokenStore compares roles.
    /// </summary>
    private static readonly Dictionary<string, Entry> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an access token for <paramref name="role"/> ("broadcaster"|"bot"),
    /// refreshing it through the stored refresh token when needed.
    /// </summary>
    public static async Task<string?> GetAsync(
        string role,
        string clientId,
        string clientSecret)
    {
        var t = TryGetCached(role);
        if (t != null) return t;

        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again behind the gate, so a caller that waited picks up the token the
            // previous holder just cached.
            t = TryGetCached(role);
            if (t != null) return t;

            var stored = TwitchTokenStore.Load(role);
            if (stored == null) return null;

            var (access, newRefresh) =
                await TwitchAuth.RefreshAsync(clientId, clientSecret, stored.RefreshToken)
                    .ConfigureAwait(false);
            // A failed refresh leaves the cache untouched, so the next call tries again.
            if (access == null) return null;

            lock (_cacheLock)
            {
                // 235 minutes is 3 h 55 min. A token refreshed at 12:00 UTC is served until 15:55
                // and refreshed on the next call after that.
                _cache[role] = new Entry
                {
                    AccessToken = access,
                    ExpiresAt   = DateTime.UtcNow.AddMinutes(235) // Twitch tokens last ~4h
                };
            }

            // Twitch rotates refresh tokens — persisting keeps the link alive long-term.
            if (newRefresh != null && newRefresh != stored.RefreshToken)
            {
                TwitchTokenStore.Save(role, stored.Login, newRefresh, clientId, clientSecret);
            }
            return access;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private static string? TryGetCached(string role)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(role, out var cached) &&
                cached.AccessToken != null &&
                DateTime.UtcNow < cached.ExpiresAt)
                return cached.AccessToken;
        }
        return null;
    }

    public static void Clear(string? role = null)
    {
        lock (_cacheLock)
        {
            // A null role empties the cache for every role.
            if (role == null) _cache.Clear();
            else _cache.Remove(role);
        }
    }
}

/// <summary>
/// Stored Twitch link for one role ("broadcaster" or "bot").
/// </summary>
internal class TwitchStoredCredentials
{
    public string Role  { get; set; } = "";
    public string RefreshToken      { get; set; } = "";
    public string ClientId          { get; set; } = "";
    public string ClientSecret      { get; set; } = "";
    public string Login             { get; set; } = "";
}

/// <summary>
/// Reads / writes Twitch tokens protected with Windows DPAPI (CurrentUser scope).
/// Stored in twitch_token.dat next to the exe — never committed to source control.
///
/// v3 file format: JSON array of TwitchStoredCredentials.
/// v2 legacy single object is migrated on read (defaulting Role=broadcaster) and
/// rewritten as a one-element array on the next save.
/// </summary>
internal static class TwitchTokenStore
{
    private static readonly object _fileLock = new();

    /// <summary>
    /// The file sits in the executable's directory, so every copy of the app has its own store.
    /// </summary>
    private static string TokenPath =>
        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitch_token.dat");

    public static bool HasToken()              => File.Exists(TokenPath);
    /// <summary>
    /// HasToken checks only that the file exists. HasRole decrypts and parses it.
    /// </summary>
    public static bool HasRole(string role)    => Load(role) != null;

    public static void Save(
        string role,
        string login,
        string refreshToken,
        string clientId,
        string clientSecret)
    {
        lock (_fileLock)
        {
            // Read, modify and write all happen under the lock, so concurrent saves for different
            // roles keep each other's entries.
            var all = LoadAll();
            var creds = new TwitchStoredCredentials
            {
                Role         = role,
                Login        = login,
                RefreshToken = refreshToken,
                ClientId     = clientId,
                ClientSecret = clientSecret,
            };
            // At most one entry per role: an existing entry is replaced, not duplicated.
            all.RemoveAll(c => string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase));
            all.Add(creds);
            Persist(all);
        }
    }

    public static TwitchStoredCredentials? Load(string role)
    {
        return LoadAll().FirstOrDefault(c =>
            string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The broadcaster credentials if stored, otherwise the bot's.
    /// </summary>
    public static TwitchStoredCredentials? Load()
    {
        // Broadcaster credentials take precedence over the bot's.
        return Load("broadcaster") ?? Load("bot");
    }

    public static void DeleteRole(string role)
    {
        lock (_fileLock)
        {
            var all = LoadAll();
            all.RemoveAll(c => string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase));
            // Removing the last role deletes the file instead of writing an empty array.
            if (all.Count == 0)
            {
                try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
                catch { }
                return;
            }
            Persist(all);
        }
    }

    public static void DeleteToken()
    {
        lock (_fileLock)
        {
            try { if (File.Exists(TokenPath)) File.Delete(TokenPath); }
            catch { }
        }
    }

    // Monitor locks are reentrant, so these helpers may also be called with _fileLock already held.

    private static List<TwitchStoredCredentials> LoadAll()
    {
        lock (_fileLock) { return LoadAllCore(); }
    }

    private static List<TwitchStoredCredentials> LoadAllCore()
    {
        // A missing file, failed decryption or unparsable content all yield an empty list rather
        // than an exception.
        if (!File.Exists(TokenPath)) return new List<TwitchStoredCredentials>();
        try
        {
            var encrypted = File.ReadAllBytes(TokenPath);
            var plain     = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json      = Encoding.UTF8.GetString(plain);

            // v3: JSON array
            try
            {
                // Deserializing a v2 single object as an array throws, which falls through to the
                // legacy path.
                var list = JsonSerializer.Deserialize<List<TwitchStoredCredentials>>(json);
                if (list != null) return list;
            }
            catch { }

            // v2 legacy: single object (migrate as broadcaster)
            try
            {
                var single = JsonSerializer.Deserialize<TwitchStoredCredentials>(json);
                if (single != null)
                {
                    // The role is forced to broadcaster, whatever the legacy object held.
                    single.Role = "broadcaster";
                    return new List<TwitchStoredCredentials> { single };
                }
            }
            catch { }
        }
        catch { }
        return new List<TwitchStoredCredentials>();
    }

    private static void Persist(List<TwitchStoredCredentials> all)
    {
        lock (_fileLock) { PersistCore(all); }
    }

    private static void PersistCore(List<TwitchStoredCredentials> all)
    {
        var json  = JsonSerializer.Serialize(all);
        var plain = Encoding.UTF8.GetBytes(json);
        // CurrentUser scope: only the same Windows account can decrypt the file.
        var enc   = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenPath, enc);
    }
}
