// Stands in for Twitch's sign-in (id.twitch.tv: authorize, token, validate) and for the
// Helix calls the program makes (api.twitch.tv/helix: users, custom rewards, redemption status).
// Chat (IRC on irc.chat.twitch.tv:6697) is in TwitchIrc.cs, EventSub (WebSocket and its Helix
// subscription route) in TwitchEventSub.cs. Users, the app and the rewards come from
// data/twitch.json; tokens, chat, redemptions and subscriptions live in memory.
// Control routes (127.0.0.1:8077) play the viewers and let tests look at what happened; here:
// GET /twitch/redemptions.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

static partial class Twitch
{
    class AppData
    {
        public string Name { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public List<string> RedirectUris { get; set; } = new();
    }

    class User
    {
        public string Id { get; set; } = "";
        public string Login { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string BroadcasterType { get; set; } = "";
    }

    class Reward
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public int Cost { get; set; }
        public string Prompt { get; set; } = "";
        public bool IsUserInputRequired { get; set; }
        public string? CreatedByClientId { get; set; }
    }

    class DataFile
    {
        public AppData App { get; set; } = new();
        public string DefaultLogin { get; set; } = "";
        public string Broadcaster { get; set; } = "";
        public List<User> Users { get; set; } = new();
        public List<Reward> Rewards { get; set; } = new();
    }

    // An authorization code, an access token or a refresh token: who, for which app, which scopes.
    class Grant
    {
        public string ClientId = "";
        public User User = new();
        public string[] Scopes = Array.Empty<string>();
        public DateTime Expires = DateTime.MaxValue;
        public string RedirectUri = "";
    }

    class Redemption
    {
        public string Id = "";
        public string BroadcasterId = "";
        public string RewardId = "";
        public User User = new();
        public string Text = "";
        public string Status = "UNFULFILLED";
        public DateTime RedeemedAt;
    }

    const int AccessLifetime = 14400;
    static readonly string[] KnownScopes =
    {
        "analytics:read:extensions", "analytics:read:games", "bits:read", "channel:bot",
        "channel:edit:commercial", "channel:manage:broadcast", "channel:manage:moderators",
        "channel:manage:polls", "channel:manage:predictions", "channel:manage:raids",
        "channel:manage:redemptions", "channel:manage:vips", "channel:moderate",
        "channel:read:editors", "channel:read:goals", "channel:read:hype_train",
        "channel:read:polls", "channel:read:predictions", "channel:read:redemptions",
        "channel:read:subscriptions", "channel:read:vips", "chat:edit", "chat:read",
        "clips:edit", "moderation:read", "moderator:manage:announcements",
        "moderator:manage:banned_users", "moderator:manage:chat_messages",
        "moderator:read:chatters", "moderator:read:followers", "user:bot", "user:edit",
        "user:read:chat", "user:read:email", "user:read:follows", "user:read:subscriptions",
        "user:write:chat", "whispers:read", "whispers:edit",
    };

    static readonly object Gate = new();
    static DataFile D = new();
    static readonly Dictionary<string, Grant> Codes = new();
    static readonly Dictionary<string, Grant> AccessTokens = new();
    static readonly Dictionary<string, Grant> RefreshTokens = new();
    static readonly List<Redemption> Redemptions = new();

    public static void Map(WebApplication app, string dataDir, string stateDir, X509Certificate2 cert)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        D = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(Path.Combine(dataDir, "twitch.json")), options)!;

        MapOAuth(app);
        MapHelix(app);
        MapEventSub(app);
        MapIrc(app, cert);

        app.MapGet("/twitch/redemptions", () =>
        {
            lock (Gate) return Results.Json(Redemptions.Select(r => new
            {
                id = r.Id, reward_id = r.RewardId, user = r.User.Login, text = r.Text, status = r.Status,
                broadcaster_id = r.BroadcasterId, redeemed_at = Stamp(r.RedeemedAt),
            }).ToList());
        }).RequireHost("*:8077");
    }

    // ---------------- id.twitch.tv ----------------

    static void MapOAuth(WebApplication app)
    {
        // The browser stand-in signs in as X-Stub-Login (else default_login) and consents.
        app.MapGet("/oauth2/authorize", (HttpRequest req) =>
        {
            string clientId = req.Query["client_id"].ToString();
            string redirectUri = req.Query["redirect_uri"].ToString();
            string state = req.Query["state"].ToString();
            if (clientId != D.App.ClientId)
                return IdError(400, "invalid client");
            if (!D.App.RedirectUris.Contains(redirectUri))
                return IdError(400, "redirect_mismatch");
            if (req.Query["response_type"].ToString() != "code")
                return Back(redirectUri, state, ("error", "unsupported_response_type"),
                    ("error_description", "response_type must be code"));
            var scopes = req.Query["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var unknown = scopes.FirstOrDefault(s => !KnownScopes.Contains(s));
            if (unknown != null)
                return Back(redirectUri, state, ("error", "invalid_scope"),
                    ("error_description", "unknown scope: " + unknown));

            string login = req.Headers["X-Stub-Login"].ToString();
            if (login == "") login = D.DefaultLogin;
            var user = FindUser(login);
            if (user == null)
                return IdError(400, "unknown login (stub): " + login);

            string code = NewToken(30);
            lock (Gate)
                Codes[code] = new Grant
                {
                    ClientId = clientId, User = user, Scopes = scopes, RedirectUri = redirectUri,
                    Expires = DateTime.UtcNow.AddMinutes(10),
                };
            Log($"authorize: {user.Login} granted [{string.Join(' ', scopes)}]");
            return Back(redirectUri, state, ("code", code), ("scope", string.Join(' ', scopes)));
        }).RequireHost("id.twitch.tv");

        app.MapPost("/oauth2/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            string P(string k) => form != null && form.ContainsKey(k) ? form[k].ToString() : req.Query[k].ToString();

            if (P("client_id") != D.App.ClientId) return IdError(400, "invalid client");
            if (P("client_secret") != D.App.ClientSecret) return IdError(403, "invalid client secret");
            Grant? g;
            switch (P("grant_type"))
            {
                case "authorization_code":
                    lock (Gate) Codes.Remove(P("code"), out g);   // a code works once
                    if (g == null || g.Expires < DateTime.UtcNow || g.ClientId != P("client_id"))
                        return IdError(400, "Invalid authorization code");
                    if (g.RedirectUri != P("redirect_uri"))
                        return IdError(400, "Parameter redirect_uri does not match registered URI");
                    Log($"token: code exchanged for {g.User.Login}");
                    return Issue(g);
                case "refresh_token":
                    // The old refresh token stays valid; a new one is handed out each time.
                    lock (Gate) RefreshTokens.TryGetValue(P("refresh_token"), out g);
                    if (g == null || g.ClientId != P("client_id"))
                        return IdError(400, "Invalid refresh token");
                    return Issue(g);
                default:
                    return IdError(400, "unsupported grant type");
            }
        }).RequireHost("id.twitch.tv");

        app.MapGet("/oauth2/validate", (HttpRequest req) =>
        {
            var g = FindAccess(TokenFrom(req, "OAuth") ?? TokenFrom(req, "Bearer"));
            if (g == null) return IdError(401, "invalid access token");
            return Results.Json(new
            {
                client_id = g.ClientId, login = g.User.Login, scopes = g.Scopes, user_id = g.User.Id,
                expires_in = (int)(g.Expires - DateTime.UtcNow).TotalSeconds,
            });
        }).RequireHost("id.twitch.tv");
    }

    static IResult Issue(Grant from)
    {
        string access = NewToken(30), refresh = NewToken(50);
        lock (Gate)
        {
            AccessTokens[access] = new Grant
            {
                ClientId = from.ClientId, User = from.User, Scopes = from.Scopes,
                Expires = DateTime.UtcNow.AddSeconds(AccessLifetime),
            };
            RefreshTokens[refresh] = new Grant { ClientId = from.ClientId, User = from.User, Scopes = from.Scopes };
        }
        return Results.Json(new
        {
            access_token = access, expires_in = AccessLifetime, refresh_token = refresh,
            scope = from.Scopes, token_type = "bearer",
        });
    }

    // 302 back to the app's redirect_uri with the given query values and the state.
    static IResult Back(string redirectUri, string state, params (string Key, string Value)[] values)
    {
        var all = values.ToList();
        if (state != "") all.Add(("state", state));
        string query = string.Join("&", all.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + query);
    }

    static IResult IdError(int status, string message) =>
        Results.Json(new { status, message }, statusCode: status);

    // ---------------- api.twitch.tv/helix ----------------

    static void MapHelix(WebApplication app)
    {
        app.MapGet("/helix/users", (HttpRequest req) =>
        {
            var g = HelixAuth(req, out var fail);
            if (g == null) return fail!;
            var logins = req.Query["login"].Select(s => s ?? "").ToList();
            var ids = req.Query["id"].Select(s => s ?? "").ToList();
            var users = logins.Count == 0 && ids.Count == 0
                ? new List<User> { g.User }
                : D.Users.Where(u => logins.Contains(u.Login, StringComparer.OrdinalIgnoreCase) || ids.Contains(u.Id)).ToList();
            return Results.Json(new { data = users.Select(UserJson) });
        }).RequireHost("api.twitch.tv");

        app.MapGet("/helix/channel_points/custom_rewards", (HttpRequest req) =>
        {
            var g = HelixAuth(req, out var fail);
            if (g == null) return fail!;
            string broadcasterId = req.Query["broadcaster_id"].ToString();
            if (broadcasterId == "")
                return HelixError(400, "Missing required parameter \"broadcaster_id\"");
            if (broadcasterId != g.User.Id)
                return HelixError(403, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
            if (!g.Scopes.Contains("channel:read:redemptions") && !g.Scopes.Contains("channel:manage:redemptions"))
                return HelixError(401, "Missing scope: channel:read:redemptions or channel:manage:redemptions");
            if (g.User.BroadcasterType == "")
                return HelixError(403, "The broadcaster must be a partner or affiliate.");
            var ids = req.Query["id"].Select(s => s ?? "").ToList();
            bool onlyManageable = req.Query["only_manageable_rewards"].ToString() == "true";
            var rewards = RewardsOf(g.User)
                .Where(r => ids.Count == 0 || ids.Contains(r.Id))
                .Where(r => !onlyManageable || r.CreatedByClientId == g.ClientId);
            return Results.Json(new { data = rewards.Select(r => RewardJson(g.User, r)) });
        }).RequireHost("api.twitch.tv");

        // Helix lets only a token holding channel:manage:redemptions update redemption status, and
        // only for rewards created by the same client ID. This stub checks neither the token's
        // scopes nor the reward's CreatedByClientId, so a read-only token or another app's reward
        // still gets through.
        app.MapMethods("/helix/channel_points/custom_rewards/redemptions", new[] { "PATCH" }, async (HttpRequest req) =>
        {
            var g = HelixAuth(req, out var fail);
            if (g == null) return fail!;
            string broadcasterId = req.Query["broadcaster_id"].ToString();
            string rewardId = req.Query["reward_id"].ToString();
            var ids = req.Query["id"].Select(s => s ?? "").ToList();
            // Helix accepts at most 50 id values in one call, while this stub takes any number.
            if (broadcasterId == "" || rewardId == "" || ids.Count == 0)
                return HelixError(400, "Missing required parameter: broadcaster_id, reward_id and id are required");
            var body = await ReadJson(req);
            string status = body?["status"]?.GetValue<string>() ?? "";
            if (status != "CANCELED" && status != "FULFILLED")
                return HelixError(400, "The value in the status field is not valid");
            if (broadcasterId != g.User.Id)
                return HelixError(403, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
            var reward = RewardsOf(g.User).FirstOrDefault(r => r.Id == rewardId);
            if (reward == null)
                return HelixError(404, "The custom reward specified in the reward_id field was not found.");
            List<Redemption> changed;
            lock (Gate)
            {
                // Only redemptions still UNFULFILLED can change, as on the real service.
                changed = Redemptions.Where(r => ids.Contains(r.Id) && r.RewardId == rewardId &&
                    r.BroadcasterId == broadcasterId && r.Status == "UNFULFILLED").ToList();
                foreach (var r in changed) r.Status = status;
            }
            if (changed.Count == 0)
                return HelixError(404, "No redemptions found with the given id(s) in UNFULFILLED status.");
            foreach (var r in changed) Log($"redemption {r.Id} ({r.User.Login}: {r.Text}) -> {status}");
            return Results.Json(new { data = changed.Select(RedemptionJson) });
        }).RequireHost("api.twitch.tv");
    }

    // Client-Id of the app plus "Authorization: Bearer <token it issued>", or a 401 in fail.
    static Grant? HelixAuth(HttpRequest req, out IResult? fail)
    {
        fail = null;
        string? token = TokenFrom(req, "Bearer");
        string clientId = req.Headers["Client-Id"].ToString();
        if (token == null) { fail = HelixError(401, "OAuth token is missing"); return null; }
        var g = FindAccess(token);
        if (g == null) { fail = HelixError(401, "Invalid OAuth token"); return null; }
        if (clientId == "") { fail = HelixError(401, "Client-Id header required"); return null; }
        if (clientId != g.ClientId) { fail = HelixError(401, "Client ID and OAuth token do not match"); return null; }
        return g;
    }

    static IResult HelixError(int status, string message) =>
        Results.Json(new { error = ReasonPhrases.GetReasonPhrase(status), status, message }, statusCode: status);

    /// <summary>
    /// Only id, login, display_name and broadcaster_type come from the data. Every other field is a
    /// fixed value that is the same for each user, unlike Helix, which reports each account's own.
    /// No email field is ever returned, even when the token has user:read:email, whereas Helix
    /// includes it with that scope.
    /// </summary>
    static object UserJson(User u) => new
    {
        id = u.Id, login = u.Login, display_name = u.DisplayName, type = "", broadcaster_type = u.BroadcasterType,
        description = "", profile_image_url = "", offline_image_url = "", view_count = 0,
        created_at = "2019-05-01T12:00:00Z",
    };

    /// <summary>
    /// Only id, title, prompt, cost and the user-input flag come from the data. Enablement,
    /// background colour, per-stream limits, cooldown, pause state and stock are fixed values. Here
    /// every reward always looks enabled, unpaused, in stock and unlimited, whereas Helix reports
    /// each reward's own settings. The default_image object that Helix returns is missing.
    /// </summary>
    static object RewardJson(User b, Reward r) => new
    {
        broadcaster_id = b.Id, broadcaster_login = b.Login, broadcaster_name = b.DisplayName,
        id = r.Id, title = r.Title, prompt = r.Prompt, cost = r.Cost, image = (object?)null,
        background_color = "#9147FF", is_enabled = true, is_user_input_required = r.IsUserInputRequired,
        max_per_stream_setting = new { is_enabled = false, max_per_stream = 0 },
        max_per_user_per_stream_setting = new { is_enabled = false, max_per_user_per_stream = 0 },
        global_cooldown_setting = new { is_enabled = false, global_cooldown_seconds = 0 },
        is_paused = false, is_in_stock = true, should_redemptions_skip_request_queue = false,
        redemptions_redeemed_current_stream = (int?)null, cooldown_expires_at = (string?)null,
    };

    static object RedemptionJson(Redemption r)
    {
        var b = D.Users.First(u => u.Id == r.BroadcasterId);
        var reward = D.Rewards.First(x => x.Id == r.RewardId);
        return new
        {
            broadcaster_id = b.Id, broadcaster_login = b.Login, broadcaster_name = b.DisplayName,
            id = r.Id, user_id = r.User.Id, user_login = r.User.Login, user_name = r.User.DisplayName,
            user_input = r.Text, status = r.Status, redeemed_at = Stamp(r.RedeemedAt),
            reward = new { id = reward.Id, title = reward.Title, prompt = reward.Prompt, cost = reward.Cost },
        };
    }

    // ---------------- shared helpers ----------------

    static User? FindUser(string login) =>
        D.Users.FirstOrDefault(u => string.Equals(u.Login, login.Trim().TrimStart('#'), StringComparison.OrdinalIgnoreCase));

    // The rewards in the data belong to the data's broadcaster.
    static IEnumerable<Reward> RewardsOf(User u) =>
        string.Equals(u.Login, D.Broadcaster, StringComparison.OrdinalIgnoreCase) ? D.Rewards : Enumerable.Empty<Reward>();

    static Grant? FindAccess(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Gate)
            return AccessTokens.TryGetValue(token, out var g) && g.Expires > DateTime.UtcNow ? g : null;
    }

    static string? TokenFrom(HttpRequest req, string scheme)
    {
        string auth = req.Headers.Authorization.ToString();
        return auth.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(scheme.Length + 1).Trim() : null;
    }

    static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (Exception) { return null; }
    }

    static string? Str(JsonNode? node, string key)
    {
        try { return node?[key]?.GetValue<string>(); }
        catch (Exception) { return node?[key]?.ToJsonString(); }
    }

    static string NewToken(int length) =>
        RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);

    static string Stamp(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

    static void Log(string line) => Console.WriteLine("[twitch] " + line);
}
