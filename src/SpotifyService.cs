/*
 * Links a Spotify account and adds chat requests to its playback queue. SpotifyAuth runs the PKCE
 * authorization-code flow: it opens the browser at the authorize page, waits on a local
 * HttpListener for the redirect, and exchanges the code for a refresh token.
 * RefreshAccessTokenAsync trades that refresh token for an access token. SpotifyBackend asks its
 * delegate for a token on every enqueue, passes the token and query to
 * SpotifyQueue.AddToQueueAsync, and turns a missing token or any exception into a failure tuple.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    // ── Auth ─────────────────────────────────────────────────────────────────────

    static class SpotifyAuth
    {
        /// <summary>
        /// One static client is shared by the code exchange and every refresh call.
        /// </summary>
        private static readonly HttpClient _http = new();
        private const string TokenUrl = "https://accounts.spotify.com/api/token";
        private const string AuthUrl  = "https://accounts.spotify.com/authorize";

        public static async Task<string?> AuthorizeAsync(string clientId, int port, CancellationToken ct = default)
        {
            // The same redirect URI is sent in the authorize request and the token exchange, and
            // the listener prefix below uses the same host and port.
            var redirectUri  = $"http://127.0.0.1:{port}/callback";
            var codeVerifier  = PkceHelper.GenerateCodeVerifier();
            var codeChallenge = PkceHelper.GenerateCodeChallenge(codeVerifier);
            // A random state value; the callback is accepted only if it returns this exact value.
            var state         = Guid.NewGuid().ToString();

            var query = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"]             = clientId,
                ["response_type"]         = "code",
                ["redirect_uri"]          = redirectUri,
                ["code_challenge_method"] = "S256",
                ["code_challenge"]        = codeChallenge,
                ["state"]                 = state,
                ["scope"]                 = "user-modify-playback-state user-read-playback-state",
            };
            // Only the values are percent-escaped, because the keys are fixed plain names.
            var qs      = string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
            var authUrl = AuthUrl + "?" + qs;

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            // If the port cannot be bound, the method returns null before any browser is opened.
            try { listener.Start(); }
            catch (Exception)
            {
                return null;
            }

            // UseShellExecute lets the OS open the URL in the default browser.
            try { Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true }); }
            catch (Exception)
            {
                return null;
            }

            HttpListenerContext context;
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait ends after three minutes or when the caller's token cancels, whichever
            // comes first, and either one returns null.
            timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));
            try { context = await listener.GetContextAsync().WaitAsync(timeoutCts.Token); }
            catch (OperationCanceledException) { return null; }

            var code          = context.Request.QueryString["code"];
            var returnedState = context.Request.QueryString["state"];

            // The reply is written before a failed code or state check returns, so the browser tab
            // gets an answer whichever way the checks go.
            var response = context.Response;
            // Linking needs a non-empty code and a state that matches exactly; otherwise the tab
            // shows the failure heading and the method returns null.
            var linked   = !string.IsNullOrEmpty(code) && returnedState == state;
            var heading  = linked ? "Pulse Tunes linked!" : "Pulse Tunes was not linked.";
            var buffer   = Encoding.UTF8.GetBytes("<html><body style='font-family:sans-serif;text-align:center;padding-top:60px;background:#0a0a0f;color:#fff;'><h2>" + heading + "</h2><p>You can close this tab.</p></body></html>");
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, CancellationToken.None);
            response.Close();
            listener.Stop();

            if (!linked) return null;

            var body = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"]     = clientId,
                ["grant_type"]    = "authorization_code",
                ["code"]          = code!,
                ["redirect_uri"]  = redirectUri,
                ["code_verifier"] = codeVerifier,
            };

            // The verifier goes with the code so the token endpoint can check it against the S256
            // challenge sent earlier. The body is read before the status check, but a non-success
            // status still returns null.
            var tokenResponse = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(body));
            var json          = await tokenResponse.Content.ReadAsStringAsync();
            if (!tokenResponse.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(json);
            // Only refresh_token is read from the reply.
            return doc.RootElement.GetProperty("refresh_token").GetString();
        }

        /// <summary>
        /// Sends the refresh_token grant with only the client id and no secret, and returns null on
        /// a non-success status.
        /// </summary>
        public static async Task<string?> RefreshAccessTokenAsync(string clientId, string refreshToken)
        {
            var body = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"]     = clientId,
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = refreshToken,
            };

            var response = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(body));
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.GetProperty("access_token").GetString();
        }
    }

    // ── Audio backend implementations ─────────────────────────────────────────

    /// <summary>Enqueues requests on the user's Spotify playback via the Spotify Web API.</summary>
    internal class SpotifyBackend : IAudioBackend
    {
        /// <summary>
        /// Called once per EnqueueAsync, so the caller decides how tokens are fetched or reused.
        /// </summary>
        private readonly Func<Task<string?>> _getAccessToken;
        public string Name => "Spotify";

        public SpotifyBackend(Func<Task<string?>> getAccessToken)
        {
            _getAccessToken = getAccessToken;
        }

        public async Task<(bool ok, string title, string artist, string error)> EnqueueAsync(string query)
        {
            try
            {
                var token = await _getAccessToken();
                if (token == null)
                    return (false, "", "", "Spotify is not linked. Hello? Streamer? please link it. Kappa");
                var (ok, title, artist, error) = await SpotifyQueue.AddToQueueAsync(token, query);
                if (ok) return (true, title, artist, "");
                // On failure, whatever title and artist the queue call returned are passed through
                // with its error text.
                return (false, title, artist, error);
            }
            catch (Exception)
            {
                // Catches exceptions from both the token delegate and the queue call, so callers
                // only ever get a tuple back.
                return (false, "", "", "Spotify error while adding that request.");
            }
        }
    }
}
