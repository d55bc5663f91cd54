using System;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    /// <summary>
    /// Shared, cached Spotify user-level access token. The refresh token itself is persisted
    /// (TokenStore). This just saves us hitting Spotify's token endpoint on every
    /// song-request: lazily refreshed, serialized, cache wiped via Clear().
    /// </summary>
    internal static class SpotifyTokenCache
    {
        /// <summary>
        /// Serializes GetAsync so concurrent requests wait for one refresh instead of each calling
        /// the token endpoint.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static string? _accessToken;
        private static long _expiresAtTicks;
        private static int _generation;
        // Makes the generation check and the caching one step that Clear() cannot fall between.
        private static readonly object _sync = new();

        public static async Task<string?> GetAsync(string clientId)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_accessToken != null &&
                    DateTime.UtcNow.Ticks < Interlocked.Read(ref _expiresAtTicks))
                {
                    return _accessToken;
                }

                // Snapshot taken before fetching; Clear() does not take the gate and bumps the
                // counter, so a token fetched across a disconnect reaches this caller but is not
                // cached.
                var generation = Interlocked.CompareExchange(ref _generation, 0, 0);

                string? refreshToken = TokenStore.LoadRefreshToken();
                if (refreshToken == null)
                {
                    return null; // disconnected
                }

                var fresh = await SpotifyAuth.RefreshAccessTokenAsync(clientId, refreshToken)
                    .ConfigureAwait(false);
                if (fresh == null)
                {
                    return null;
                }
                // Only cache the new token if no Clear() happened while it was being fetched.
                lock (_sync)
                {
                    if (generation == Interlocked.CompareExchange(ref _generation, 0, 0))
                    {
                        // Cached for a fixed 55 minutes from now.
                        Interlocked.Exchange(ref _expiresAtTicks,
                            DateTime.UtcNow.AddMinutes(55).Ticks);
                        _accessToken = fresh;
                    }
                }
                return fresh;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Drops the cached token; used when Spotify is disconnected/unlinked.</summary>
        public static void Clear()
        {
            // Bumped first so an in-flight GetAsync sees the change; zeroed expiry makes any
            // cached token fail the time check.
            lock (_sync)
            {
                Interlocked.Increment(ref _generation);
                Interlocked.Exchange(ref _expiresAtTicks, 0);
                _accessToken = null;
            }
        }
    }
}
