/*
 * Gets a Twitch user refresh token through the OAuth authorization-code flow and turns it into
 * access tokens. AuthorizeAsync runs once, interactively: it opens the browser, catches the single
 * redirect on a localhost HttpListener, checks state and exchanges the code. After that,
 * RefreshAsync is called with the latest refresh token whenever an access token is needed, and
 * GetLoginAsync takes that access token to find the account's login name. All three share one
 * HttpClient with its default timeout. AuthorizeAsync reports failures as an error string, while
 * the other two report failure as null values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    // Authorization-code OAuth for Twitch chat. We need the user's OWN user-access token with
    // the chat:read + chat:edit scopes - app-only tokens cannot send or receive chat. The
    // refresh token is obtained once (UI-driven, localhost callback to this app) and then
    // exchanged for access tokens via RefreshAsync.
    internal static class TwitchAuth
    {
        private static readonly HttpClient _http = new();
        private const string TokenUrl = "https://id.twitch.tv/oauth2/token";
        private const string AuthUrl = "https://id.twitch.tv/oauth2/authorize";

        /// <summary>
        /// Listens on localhost:<paramref name="port"/> first, only then opens the browser.
        /// </summary>
        public static async Task<(string? RefreshToken, string? Error)> AuthorizeAsync(
            string clientId, string clientSecret, int port, CancellationToken ct = default)
        {
            // The same redirect_uri string goes into both the authorize URL and the code-exchange
            // form, and the listener prefix uses the same port.
            string redirectUri = $"http://localhost:{port}/callback";
            // A random GUID per attempt; the callback is accepted only if it returns this exact
            // value.
            string state = Guid.NewGuid().ToString();

            // chat:read + chat:edit = IRC; channel:read:redemptions = Channel Points requests.
            var q = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["redirect_uri"] = redirectUri,
                ["response_type"] = "code",
                ["scope"] = "chat:read chat:edit channel:read:redemptions",
                ["state"] = state,
                // Always show the consent screen, even if this account already authorized
                // this Client ID before.
                ["force_verify"] = "true"
            };
            // Each value is escaped, so the spaces between scopes travel as %20.
            string query = string.Join("&", q.Select(kv =>
                $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"));
            string authorizeUrl = AuthUrl + "?" + query;

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            try
            {
                // Start fails when another process already holds the port, and that is reported
                // instead of opening the browser.
                listener.Start();
            }
            catch (Exception ex)
            {
                return (null, $"Could not listen on localhost:{port} ({ex.Message}). " +
                    "Close any other Pulse Tunes window or the app using that port and try again.");
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(authorizeUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                return (null, "Could not open the browser: " + ex.Message);
            }

            // Linked to the caller's token, so either the caller or the 3-minute limit ends the
            // wait. The using on the listener disposes it on every return path.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromMinutes(3));

            HttpListenerContext context;
            try
            {
                // Only the first request that reaches the prefix is handled, whatever its path.
                context = await listener.GetContextAsync().WaitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                return (null, "Timed out waiting for the Twitch login page. Please try again.");
            }

            var request = context.Request;
            // QueryString returns null for a parameter that is absent.
            string? returnedCode = request.QueryString["code"];
            string? returnedState = request.QueryString["state"];
            string? returnedError = request.QueryString["error"];

            // The authorization code arrives as a query parameter on the localhost callback.

            var response = context.Response;
            // The page says linked only when the callback carries what the checks below accept.
            bool approved = string.IsNullOrEmpty(returnedError) && !string.IsNullOrEmpty(returnedCode) && returnedState == state;
            byte[] responseBytes = System.Text.Encoding.UTF8.GetBytes(
                "<html><body style='font-family:sans-serif;text-align:center;padding-top:60px;" +
                "background:#0a0a0f;color:#fff;'><h2>" + (approved ? "Twitch linked!" : "Twitch was not linked.") + "</h2>" +
                "<p>You can close this tab.</p></body></html>");
            // The length is set before the body is written, so the browser knows where the page
            // ends.
            response.ContentLength64 = responseBytes.Length;
            await response.OutputStream.WriteAsync(responseBytes);
            response.Close();
            // The listener is stopped as soon as the page is sent, freeing the port before the
            // token exchange.
            listener.Stop();

            // An error parameter (for example when the user declines consent) is checked first, so
            // it takes priority over a missing code.
            if (!string.IsNullOrEmpty(returnedError))
            {
                return (null, "Twitch returned: " + returnedError);
            }
            if (string.IsNullOrEmpty(returnedCode) || returnedState != state)
            {
                return (null, "Invalid state or missing code");
            }

            // Confidential client: exchange the code for tokens, with client_secret.
            var form = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["code"] = returnedCode,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirectUri
            };
            // The response body is read before the status is checked, so a failed exchange can
            // pass Twitch's own message back in the error.
            var tokenResponse = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(form));
            string tokenBody = await tokenResponse.Content.ReadAsStringAsync();
            if (!tokenResponse.IsSuccessStatusCode)
            {
                return (null, "Token exchange failed: " + tokenBody);
            }
            using var doc = JsonDocument.Parse(tokenBody);
            // Only the refresh token is kept. The access token in this response is dropped, and
            // access tokens are obtained later through RefreshAsync.
            return (doc.RootElement.GetProperty("refresh_token").GetString(), null);
        }

        /// <summary>
        /// Confidential client: refresh with client_id + client_secret.
        /// Returns (access_token, new_refresh_token). New refresh token may differ.
        /// </summary>
        public static async Task<(string? AccessToken, string? RefreshToken)> RefreshAsync(
            string clientId, string clientSecret, string refreshToken)
        {
            var form = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            };
            // Any non-success status collapses to (null, null), so the caller cannot tell a
            // revoked token from a bad client secret.
            var response = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(form));
            if (!response.IsSuccessStatusCode)
            {
                return (null, null);
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // access_token is read with GetProperty, so a success body without it throws; unlike
            // GetLoginAsync, this method has no catch.
            string? access = doc.RootElement.GetProperty("access_token").GetString();
            string? refresh = null;
            // When the response carries no refresh_token, the second element stays null.
            if (doc.RootElement.TryGetProperty("refresh_token", out var refreshEl))
            {
                refresh = refreshEl.GetString();
            }
            return (access, refresh);
        }

        /// <summary>Login name that owns this access token (/helix/users Bearer).</summary>
        public static async Task<string?> GetLoginAsync(string clientId, string accessToken)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get,
                    "https://api.twitch.tv/helix/users");
                // This lookup sends both the Client-Id header and the Bearer token.
                request.Headers.Add("Client-Id", clientId);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                var response = await _http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var data = doc.RootElement.GetProperty("data");
                // An empty data array is returned as null rather than throwing on data[0].
                if (data.GetArrayLength() == 0)
                {
                    return null;
                }
                return data[0].GetProperty("login").GetString();
            }
            catch
            {
                // Network errors, bad JSON and missing fields all come back as null.
                return null;
            }
        }
    }
}
