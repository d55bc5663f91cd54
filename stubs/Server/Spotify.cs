// Stand-in for Spotify: the accounts service (accounts.spotify.com: authorize with PKCE, token) and
// the two Web API calls the program makes (api.spotify.com: track search over data/spotify-catalog.json,
// add to the playback queue). Any client id is accepted; codes and tokens live in memory.
// Control (port 8077): GET /spotify/queue, GET|POST /spotify/player {"active","premium","down"}.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

static class Spotify
{
    record Track(string Uri, string Name, string[] Artists, string Album, int Popularity);
    record Catalog(bool Premium, Track[] Tracks);
    record AuthCode(string ClientId, string RedirectUri, string Challenge, string Scope, DateTime Expires);
    record PlayerFlags(bool? Active, bool? Premium, bool? Down);

    public static void Map(WebApplication app, string dataDir, string stateDir, X509Certificate2 cert)
    {
        var catalog = JsonSerializer.Deserialize<Catalog>(
            File.ReadAllText(Path.Combine(dataDir, "spotify-catalog.json")), JsonSerializerOptions.Web)!;
        var gate = new object();
        var codes = new Dictionary<string, AuthCode>();
        var refreshTokens = new Dictionary<string, (string ClientId, string Scope)>();
        var accessTokens = new Dictionary<string, DateTime>();   // token → expiry (UTC)
        var queue = new List<string>();
        bool active = true, premium = catalog.Premium, down = false;

        IResult OAuthError(string error, string description) =>
            Results.Json(new { error, error_description = description }, statusCode: 400);
        IResult ApiError(int status, string message) =>
            Results.Json(new { error = new { status, message } }, statusCode: status);
        string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

        IResult IssueTokens(string clientId, string scope, string? refreshToken)
        {
            string access = NewToken();
            lock (gate)
            {
                accessTokens[access] = DateTime.UtcNow.AddSeconds(3600);
                if (refreshToken == null) refreshTokens[refreshToken = NewToken()] = (clientId, scope);
            }
            return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600,
                                      refresh_token = refreshToken, scope });
        }

        // While "down" is set, the Web API drops each connection unanswered (Spotify unreachable).
        bool Dropped(HttpRequest req)
        {
            lock (gate) if (!down) return false;
            req.HttpContext.Abort();
            return true;
        }

        bool Authorized(HttpRequest req)
        {
            string header = req.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            lock (gate)
                return accessTokens.TryGetValue(header[7..].Trim(), out var expires) && expires > DateTime.UtcNow;
        }

        // ── accounts.spotify.com ──
        app.MapGet("/authorize", (HttpRequest req) =>
        {
            string Q(string name) => req.Query[name].ToString();
            string clientId = Q("client_id"), redirectUri = Q("redirect_uri"), state = Q("state");
            if (clientId == "" || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
                return Results.BadRequest("INVALID_CLIENT: missing client_id or invalid redirect_uri");

            var answer = new Dictionary<string, string?>();
            if (Q("response_type") != "code") answer["error"] = "unsupported_response_type";
            else if (Q("code_challenge_method") != "S256" || Q("code_challenge") == "") answer["error"] = "invalid_request";
            else
            {
                string code = NewToken();
                lock (gate)
                    codes[code] = new AuthCode(clientId, redirectUri, Q("code_challenge"), Q("scope"), DateTime.UtcNow.AddMinutes(10));
                answer["code"] = code;
            }
            if (state != "") answer["state"] = state;
            // The redirect comes at once, with no login or consent page as on Spotify, so the user
            // can never deny access.
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
        }).RequireHost("accounts.spotify.com");

        app.MapPost("/api/token", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType) return OAuthError("invalid_request", "form body expected");
            var form = await req.ReadFormAsync();
            string F(string name) => form[name].ToString();
            string clientId = F("client_id");
            if (clientId == "") return Results.Json(new { error = "invalid_client" }, statusCode: 400);

            switch (F("grant_type"))
            {
                case "authorization_code":
                    AuthCode? grant;
                    lock (gate)
                        if (codes.Remove(F("code"), out grant) && grant.Expires < DateTime.UtcNow) grant = null;
                    if (grant == null) return OAuthError("invalid_grant", "Invalid authorization code");
                    if (grant.ClientId != clientId) return OAuthError("invalid_grant", "Invalid client");
                    if (grant.RedirectUri != F("redirect_uri")) return OAuthError("invalid_grant", "Invalid redirect URI");
                    string verifier = F("code_verifier");
                    string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                    if (verifier.Length < 43 || verifier.Length > 128 || challenge != grant.Challenge)
                        return OAuthError("invalid_grant", "code_verifier was incorrect");
                    return IssueTokens(clientId, grant.Scope, null);

                case "refresh_token":
                    (string ClientId, string Scope) owner;
                    bool known;
                    lock (gate) known = refreshTokens.TryGetValue(F("refresh_token"), out owner);
                    if (!known || owner.ClientId != clientId) return OAuthError("invalid_grant", "Invalid refresh token");
                    // The refresh token sent in is returned again and stays valid, while Spotify
                    // may return a new one.
                    return IssueTokens(clientId, owner.Scope, F("refresh_token"));

                default:
                    return Results.Json(new { error = "unsupported_grant_type",
                                              error_description = "grant_type must be authorization_code or refresh_token" }, statusCode: 400);
            }
        }).RequireHost("accounts.spotify.com");

        // ── api.spotify.com ──
        app.MapGet("/v1/search", (HttpRequest req) =>
        {
            if (Dropped(req)) return Results.Empty;
            if (!Authorized(req)) return ApiError(401, "Invalid access token");
            string q = req.Query["q"].ToString(), type = req.Query["type"].ToString();
            if (q.Trim() == "") return ApiError(400, "No search query");
            if (type == "") return ApiError(400, "Missing parameter type");
            int limit = 20, offset = 0;
            if (req.Query.ContainsKey("limit") && (!int.TryParse(req.Query["limit"], out limit) || limit < 0 || limit > 50))
                return ApiError(400, "Invalid limit");
            if (req.Query.ContainsKey("offset") && (!int.TryParse(req.Query["offset"], out offset) || offset < 0))
                return ApiError(400, "Invalid offset");
            // Only tracks are searched: a type list without track gets an empty object, where
            // Spotify would return the artists, albums or other types asked for.
            if (!type.Split(',').Contains("track")) return Results.Json(new { });

            // "free track:a b artist:c d" → {"": [free], track: [a, b], artist: [c, d]}; a filter
            // value runs until the next field: keyword. Filters other than track/artist/album are ignored.
            var terms = new Dictionary<string, List<string>>();
            string field = "";
            foreach (string piece in q.Replace("\"", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string value = piece;
                int colon = piece.IndexOf(':');
                if (colon > 0 && Fields.Contains(piece[..colon].ToLowerInvariant()))
                {
                    field = piece[..colon].ToLowerInvariant();
                    value = piece[(colon + 1)..];
                }
                if (!terms.ContainsKey(field)) terms[field] = new List<string>();
                terms[field].AddRange(Words(value));
            }

            var hits = catalog.Tracks.Where(t =>
                    AllIn(terms.GetValueOrDefault("track"), t.Name) &&
                    AllIn(terms.GetValueOrDefault("album"), t.Album) &&
                    (!terms.TryGetValue("artist", out var artistWords) || t.Artists.Any(a => AllIn(artistWords, a))) &&
                    AllIn(terms.GetValueOrDefault(""), t.Name + " " + string.Join(" ", t.Artists) + " " + t.Album))
                .OrderByDescending(t => t.Popularity)   // like Spotify, the popular match comes first
                .ToList();
            var items = hits.Skip(offset).Take(limit).Select(t => new
            {
                uri = t.Uri,
                id = t.Uri.Split(':')[^1],
                type = "track",
                name = t.Name,
                popularity = t.Popularity,
                artists = t.Artists.Select(a => new { name = a, type = "artist" }),
                album = new { name = t.Album, type = "album" },
            });
            return Results.Json(new { tracks = new { items, limit, offset, total = hits.Count } });
        }).RequireHost("api.spotify.com");

        app.MapPost("/v1/me/player/queue", (HttpRequest req) =>
        {
            if (Dropped(req)) return Results.Empty;
            if (!Authorized(req)) return ApiError(401, "Invalid access token");
            string uri = req.Query["uri"].ToString();
            if (!uri.StartsWith("spotify:track:") && !uri.StartsWith("spotify:episode:")) return ApiError(400, "Invalid base62 id");
            lock (gate)
            {
                if (!premium) return ApiError(403, "Player command failed: Premium required");
                if (!active) return ApiError(404, "Player command failed: No active device found");
                queue.Add(uri);
            }
            return Results.NoContent();
        }).RequireHost("api.spotify.com");

        // ── control (plain HTTP, 8077) ──
        app.MapGet("/spotify/queue", () => { lock (gate) return Results.Json(queue.ToArray()); }).RequireHost("*:8077");
        app.MapGet("/spotify/player", () => { lock (gate) return Results.Json(new { active, premium, down }); }).RequireHost("*:8077");
        app.MapPost("/spotify/player", (PlayerFlags? flags) =>
        {
            lock (gate)
            {
                active = flags?.Active ?? active;
                premium = flags?.Premium ?? premium;
                down = flags?.Down ?? down;
                return Results.Json(new { active, premium, down });
            }
        }).RequireHost("*:8077");
    }

    static readonly string[] Fields = { "track", "artist", "album", "year", "genre", "isrc", "upc", "tag" };

    // Lower-case words; apostrophes dropped ("Don't" → "dont"), any other non-letter/digit separates.
    static IEnumerable<string> Words(string text) =>
        new string(text.ToLowerInvariant().Where(c => c != '\'' && c != '\u2019')
                       .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // Every query word starts some word of the text (so "give" finds "Give", "gon" finds "Gonna").
    static bool AllIn(List<string>? words, string text)
    {
        if (words == null) return true;
        var textWords = Words(text).ToList();
        return words.All(w => textWords.Any(t => t.StartsWith(w)));
    }
}
