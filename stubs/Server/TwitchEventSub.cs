// Stands in for Twitch EventSub over WebSocket (wss://eventsub.wss.twitch.tv/ws) and its Helix
// route POST /helix/eventsub/subscriptions, for channel.channel_points_custom_reward_redemption.add:
// session_welcome, session_keepalive, notification, session_reconnect (new session, subscriptions
// carried over, old socket closed).
// Control: POST /twitch/redeem, /twitch/eventsub/reconnect,
// GET /twitch/eventsub/subscriptions, /twitch/eventsub/sessions.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class Twitch
{
    const string RedemptionAdd = "channel.channel_points_custom_reward_redemption.add";
    const int KeepaliveTimeout = 10;        // seconds, told to the client in the welcome
    const int KeepaliveEvery = 5;           // a keepalive after this many idle seconds

    class Session
    {
        public string Id = "";
        public WebSocket Ws = null!;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public DateTime ConnectedAt = DateTime.UtcNow;
        public DateTime LastSent = DateTime.UtcNow;
        public bool Reconnecting;
        public volatile bool Open = true;
    }

    class Subscription
    {
        public string Id = "";
        public string Type = "";
        public string Version = "";
        public string BroadcasterUserId = "";
        public string? RewardId;
        public string SessionId = "";
        public string ClientId = "";
        public string Status = "enabled";
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime SessionConnectedAt;
    }

    static readonly Dictionary<string, Session> Sessions = new();
    static readonly List<Subscription> Subscriptions = new();
    static readonly Dictionary<string, Session> ReconnectTokens = new();

    static void MapEventSub(WebApplication app)
    {
        // Twitch reads an optional keepalive_timeout_seconds query value (10 to 600) from the
        // connect URL and uses it for the session. This stub ignores any such value and always
        // announces KeepaliveTimeout in the welcome.
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("WebSocket connections only");
                return;
            }
            // A reconnect URL's token names the old session; an unknown one just gets a new session.
            Session? old = null;
            lock (Gate) ReconnectTokens.Remove(ctx.Request.Query["reconnect"].ToString(), out old);
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await RunSession(ws, old);
        }).RequireHost("eventsub.wss.twitch.tv");

        // No cap is placed on how many subscriptions a session holds, or how many sessions a user
        // or client opens. Twitch limits both and rejects requests beyond them.
        app.MapPost("/helix/eventsub/subscriptions", async (HttpRequest req) =>
        {
            var g = HelixAuth(req, out var fail);
            if (g == null) return fail!;
            var body = await ReadJson(req);
            if (body == null) return HelixError(400, "malformed request body");
            string type = Str(body, "type") ?? "", version = Str(body, "version") ?? "";
            string broadcasterId = Str(body["condition"], "broadcaster_user_id") ?? "";
            string? rewardId = Str(body["condition"], "reward_id");
            if (rewardId == "") rewardId = null;
            string method = Str(body["transport"], "method") ?? "", sessionId = Str(body["transport"], "session_id") ?? "";
            if (type != RedemptionAdd || version != "1")
                return HelixError(400, $"unsupported subscription type/version: {type} v{version}");
            if (method != "websocket")
                return HelixError(400, "this stand-in only supports the websocket transport");
            if (broadcasterId == "")
                return HelixError(400, "condition.broadcaster_user_id is required");

            Subscription sub;
            lock (Gate)
            {
                if (!Sessions.TryGetValue(sessionId, out var session) || !session.Open)
                    return HelixError(400, "websocket transport session does not exist or has already disconnected");
                if (broadcasterId != g.User.Id ||
                    (!g.Scopes.Contains("channel:read:redemptions") && !g.Scopes.Contains("channel:manage:redemptions")))
                    return HelixError(403, "subscription missing proper authorization");
                if (Subscriptions.Any(s => s.SessionId == sessionId && s.Status == "enabled" && s.Type == type &&
                                           s.Version == version && s.BroadcasterUserId == broadcasterId && s.RewardId == rewardId))
                    return HelixError(409, "subscription already exists");
                sub = new Subscription
                {
                    Id = Guid.NewGuid().ToString(), Type = type, Version = version, BroadcasterUserId = broadcasterId,
                    RewardId = rewardId, SessionId = sessionId, ClientId = g.ClientId, SessionConnectedAt = session.ConnectedAt,
                };
                Subscriptions.Add(sub);
            }
            Log($"eventsub: {g.User.Login} subscribed {type} on session {sessionId}");
            return Results.Json(new { data = new[] { SubscriptionJson(sub) }, total = 1, total_cost = 0, max_total_cost = 10 },
                statusCode: 202);
        }).RequireHost("api.twitch.tv");

        // A viewer redeems a reward: body {"user","reward_id","text","broadcaster"?,"id"?}.
        app.MapPost("/twitch/redeem", async (HttpRequest req) =>
        {
            var body = await ReadJson(req);
            var user = FindUser(Str(body, "user") ?? "");
            var broadcaster = FindUser(Str(body, "broadcaster") ?? D.Broadcaster);
            if (user == null) return Results.BadRequest(new { error = "unknown user", users = D.Users.Select(u => u.Login) });
            if (broadcaster == null) return Results.BadRequest(new { error = "unknown broadcaster" });
            var reward = RewardsOf(broadcaster).FirstOrDefault(r => r.Id == Str(body, "reward_id"));
            if (reward == null)
                return Results.BadRequest(new { error = "unknown reward_id", rewards = RewardsOf(broadcaster).Select(r => new { r.Id, r.Title }) });
            string id = Str(body, "id") ?? "";
            Redemption? r;
            lock (Gate)
            {
                // The same id again is a repeated delivery of that redemption.
                r = id == "" ? null : Redemptions.FirstOrDefault(x => x.Id == id);
                if (r == null)
                {
                    r = new Redemption
                    {
                        Id = id != "" ? id : Guid.NewGuid().ToString(), BroadcasterId = broadcaster.Id, RewardId = reward.Id,
                        User = user, Text = Str(body, "text") ?? "", RedeemedAt = DateTime.UtcNow,
                    };
                    Redemptions.Add(r);
                }
            }
            int delivered = await Notify(r, broadcaster, reward);
            Log($"redeem: {user.Login} -> {reward.Title} \"{r.Text}\" ({r.Id}), delivered to {delivered} session(s)");
            return Results.Json(new { id = r.Id, delivered });
        }).RequireHost("*:8077");

        // Twitch asks every live session to move: session_reconnect with a reconnect_url.
        app.MapPost("/twitch/eventsub/reconnect", async () =>
        {
            List<(Session, string)> targets = new();
            lock (Gate)
            {
                foreach (var s in Sessions.Values.Where(s => s.Open && !s.Reconnecting))
                {
                    string token = NewToken(32);
                    ReconnectTokens[token] = s;
                    s.Reconnecting = true;
                    targets.Add((s, token));
                }
            }
            foreach (var (s, token) in targets)
            {
                await Send(s, new
                {
                    metadata = Meta("session_reconnect"),
                    payload = new
                    {
                        session = new
                        {
                            id = s.Id, status = "reconnecting", keepalive_timeout_seconds = (int?)null,
                            reconnect_url = "wss://eventsub.wss.twitch.tv/ws?reconnect=" + token,
                            connected_at = Stamp(s.ConnectedAt),
                        },
                    },
                });
            }
            Log($"eventsub: session_reconnect sent to {targets.Count} session(s)");
            return Results.Json(new { sessions = targets.Select(t => t.Item1.Id) });
        }).RequireHost("*:8077");

        app.MapGet("/twitch/eventsub/subscriptions", () =>
        {
            lock (Gate) return Results.Json(Subscriptions.Select(s => new
            {
                id = s.Id, type = s.Type, version = s.Version, broadcaster_user_id = s.BroadcasterUserId,
                reward_id = s.RewardId, session_id = s.SessionId, status = s.Status, created_at = Stamp(s.CreatedAt),
            }).ToList());
        }).RequireHost("*:8077");

        app.MapGet("/twitch/eventsub/sessions", () =>
        {
            lock (Gate) return Results.Json(Sessions.Values.Select(s => new
            {
                id = s.Id, connected_at = Stamp(s.ConnectedAt), reconnecting = s.Reconnecting,
                subscriptions = Subscriptions.Count(x => x.SessionId == s.Id && x.Status == "enabled"),
            }).ToList());
        }).RequireHost("*:8077");
    }

    // Welcome, then keepalives until the socket ends; a reconnect takes over the old session's
    // subscriptions and closes the old socket.
    static async Task RunSession(WebSocket ws, Session? old)
    {
        var s = new Session { Id = NewSessionId(), Ws = ws };
        lock (Gate) Sessions[s.Id] = s;
        await Send(s, new
        {
            metadata = Meta("session_welcome"),
            payload = new
            {
                session = new
                {
                    id = s.Id, status = "connected", keepalive_timeout_seconds = (int?)KeepaliveTimeout,
                    reconnect_url = (string?)null, connected_at = Stamp(s.ConnectedAt),
                },
            },
        });
        Log($"eventsub: session {s.Id} welcomed");
        if (old != null)
        {
            int moved;
            lock (Gate)
            {
                // All of them, also any already marked disconnected because the old socket ended first.
                var subs = Subscriptions.Where(x => x.SessionId == old.Id).ToList();
                foreach (var sub in subs) { sub.SessionId = s.Id; sub.SessionConnectedAt = s.ConnectedAt; sub.Status = "enabled"; }
                moved = subs.Count;
            }
            Log($"eventsub: session {old.Id} reconnected as {s.Id}, {moved} subscription(s) carried over");
            _ = Task.Run(async () => { await Task.Delay(500); await Close(old, 1000, ""); });
        }

        // Twitch closes a connection with code 4003 when no subscription is created within about
        // 10 seconds of the welcome. This stub sets no such deadline, so a session without
        // subscriptions stays open and keeps getting keepalives.
        var keepalive = Task.Run(async () =>
        {
            while (s.Open)
            {
                await Task.Delay(1000);
                if (!s.Open) break;
                if (DateTime.UtcNow - s.LastSent >= TimeSpan.FromSeconds(KeepaliveEvery))
                    await Send(s, new { metadata = Meta("session_keepalive"), payload = new { } });
            }
        });

        var buffer = new byte[4096];
        try
        {
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                // Twitch closes the connection with code 4001 when a client sends it any message
                // other than a pong. Here such messages are read and dropped, and the session
                // carries on.
                if (result.MessageType == WebSocketMessageType.Close) break;
                // Anything else a client sends is ignored.
            }
        }
        catch (Exception) { }
        finally
        {
            if (ws.State == WebSocketState.CloseReceived) await CloseQuietly(ws, 1000, "");
            s.Open = false;
            lock (Gate)
            {
                Sessions.Remove(s.Id);
                foreach (var sub in Subscriptions.Where(x => x.SessionId == s.Id && x.Status == "enabled"))
                    sub.Status = "websocket_disconnected";
            }
            Log($"eventsub: session {s.Id} ended");
        }
        await keepalive;
    }

    // Sends the notification to every live session subscribed for this broadcaster (and reward).
    static async Task<int> Notify(Redemption r, User broadcaster, Reward reward)
    {
        List<(Session, Subscription)> targets;
        lock (Gate)
            targets = Subscriptions
                .Where(x => x.Status == "enabled" && x.Type == RedemptionAdd && x.BroadcasterUserId == broadcaster.Id &&
                            (x.RewardId == null || x.RewardId == reward.Id) &&
                            Sessions.TryGetValue(x.SessionId, out var live) && live.Open)
                .Select(x => (Sessions[x.SessionId], x)).ToList();
        foreach (var (s, sub) in targets)
        {
            await Send(s, new
            {
                metadata = Meta("notification", sub),
                payload = new
                {
                    subscription = SubscriptionJson(sub),
                    @event = new
                    {
                        id = r.Id, broadcaster_user_id = broadcaster.Id, broadcaster_user_login = broadcaster.Login,
                        broadcaster_user_name = broadcaster.DisplayName, user_id = r.User.Id, user_login = r.User.Login,
                        user_name = r.User.DisplayName, user_input = r.Text, status = "unfulfilled",
                        reward = new { id = reward.Id, title = reward.Title, cost = reward.Cost, prompt = reward.Prompt },
                        redeemed_at = Stamp(r.RedeemedAt),
                    },
                },
            });
        }
        return targets.Count;
    }

    static object SubscriptionJson(Subscription s) => new
    {
        id = s.Id, status = s.Status, type = s.Type, version = s.Version,
        condition = new { broadcaster_user_id = s.BroadcasterUserId, reward_id = s.RewardId ?? "" },
        transport = new { method = "websocket", session_id = s.SessionId, connected_at = Stamp(s.SessionConnectedAt) },
        created_at = Stamp(s.CreatedAt), cost = 0,
    };

    static object Meta(string type, Subscription? sub = null)
    {
        string id = Guid.NewGuid().ToString(), at = Stamp(DateTime.UtcNow);
        if (sub == null) return new { message_id = id, message_type = type, message_timestamp = at };
        return new
        {
            message_id = id, message_type = type, message_timestamp = at,
            subscription_type = sub.Type, subscription_version = sub.Version,
        };
    }

    static async Task Send(Session s, object message)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await s.SendLock.WaitAsync();
        try
        {
            if (s.Open && s.Ws.State == WebSocketState.Open)
            {
                await s.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                s.LastSent = DateTime.UtcNow;
            }
        }
        catch (Exception) { }
        finally { s.SendLock.Release(); }
    }

    // Sends a close frame; a client that does not answer it within 2 s is cut off.
    static async Task Close(Session s, int code, string reason)
    {
        await s.SendLock.WaitAsync();
        try
        {
            if (!s.Open) return;
            s.Open = false;
            await CloseQuietly(s.Ws, code, reason);
        }
        finally { s.SendLock.Release(); }
        _ = Task.Run(async () => { await Task.Delay(2000); try { s.Ws.Abort(); } catch (Exception) { } });
    }

    static async Task CloseQuietly(WebSocket ws, int code, string reason)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, timeout.Token);
        }
        catch (Exception) { }
    }

    static string NewSessionId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(21)).Replace('+', '-').Replace('/', '_');
}
