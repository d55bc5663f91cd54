using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace MusicNowPlaying;

/// <summary>
/// Minimal Twitch EventSub WebSocket client.
/// Connects, waits for session_welcome, subscribes to channel.channel_points_custom_reward_redemption.add,
/// then dispatches matching redemptions to OnRedemption.
/// </summary>
internal class TwitchEventSubClient : IDisposable
{
    // Shared across all clients — HttpClient is thread-safe and designed to be reused.
    // Creating one per subscribe request leaks sockets under TIME_WAIT.
    private static readonly HttpClient _http = new();

    // Guarded by _sync; swapped by ConnectAsync, InstallSocket and Disconnect.
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private string _sessionId = "";
    private string _broadcasterUserId = "";
    private string _clientId = "";
    private string _accessToken = "";
    private string? _rewardIdFilter;
    // Incremented every Connect/Disconnect so a read loop can tell if it is stale;
    // only the owner of the current generation reports the drop and starts a reconnect.
    private int _generation;
    private readonly object _sync = new();
    // Supervisor attempts — bounded so we cannot spin forever if Twitch dies.
    private int _reconnectAttempt;
    /// <summary>False → ignore redemptions; the socket stays connected.</summary>
    private volatile bool _redemptionsEnabled = true;

    /// <summary>Fires with (redeemerLogin, searchQuery, redemptionId, rewardId) when a matching redemption arrives.</summary>
    public event Action<string, string, string, string>? OnRedemption;
    public event Action<bool>? OnConnectionChanged;
    public event Action<string>? OnError;
    public bool IsConnected { get; private set; }

    public async Task<bool> ConnectAsync(
        string clientId, string accessToken,
        string broadcasterUserId, string? rewardIdFilter = null,
        bool redemptionsEnabled = true)
    {
        ClientWebSocket? ws = null;
        CancellationTokenSource? cts = null;
        try
        {
            // Disconnect bumps the generation before anything else, so the read loop it ends sees
            // itself as stale and starts no supervisor.
            Disconnect(); // kill any existing connection and stale read loop/supervisor
            _clientId          = clientId;
            _accessToken       = accessToken;
            _broadcasterUserId = broadcasterUserId;
            _rewardIdFilter    = string.IsNullOrWhiteSpace(rewardIdFilter) ? null : rewardIdFilter;
            _redemptionsEnabled = redemptionsEnabled;
            // A manual connect gets a fresh budget of 20 supervisor attempts.
            _reconnectAttempt  = 0;
            // Claim a fresh generation so any older read loop stops owning the connection state.
            var gen  = Interlocked.Increment(ref _generation);
            ws   = new ClientWebSocket();
            cts  = new CancellationTokenSource();
            // Only the 20 s timeout can end the handshake, because cts is not yet stored where
            // Disconnect can reach it.
            using (var to = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                to.CancelAfter(TimeSpan.FromSeconds(20));
                await ws.ConnectAsync(new Uri("wss://eventsub.wss.twitch.tv/ws"), to.Token)
                        .ConfigureAwait(false);
            }
            // The socket is stored only after the handshake succeeds. IsConnected stays false
            // until SubscribeAsync succeeds after the welcome.
            lock (_sync) { _ws = ws; _cts = cts; }

            // The read loop owns connection state for generation gen from here on.
            _ = Task.Run(() => ReadLoopAsync(ws, gen, cts.Token));
            return true;
        }
        catch (Exception ex)
        {
            // The handshake failed, so the socket and token source were never stored.
            try { cts?.Dispose(); } catch { }
            try { ws?.Dispose(); } catch { }
            SetConnected(false);
            OnError?.Invoke($"WebSocket connect failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Takes effect on the next redemption without reconnecting. HandleRedemption copies the filter
    /// into a local once per event.
    /// </summary>
    public void UpdateFilters(string? rewardIdFilter, bool redemptionsEnabled)
    {
        _rewardIdFilter     = string.IsNullOrWhiteSpace(rewardIdFilter) ? null : rewardIdFilter;
        _redemptionsEnabled = redemptionsEnabled;
    }

    private async Task ReadLoopAsync(ClientWebSocket ws, int gen, CancellationToken ct)
    {
        // A message longer than 64 KiB arrives over several receives and is joined in sb until
        // EndOfMessage.
        var buffer = new byte[65536];
        var sb     = new StringBuilder();
        // The decoder keeps a character split between two receives until its last bytes arrive.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars   = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct)
                                     .ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;

                sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0));
                if (!result.EndOfMessage) continue;

                var json = sb.ToString();
                sb.Clear();
                // Awaited inline, so messages are handled one at a time in arrival order.
                await ProcessMessageAsync(json, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A cancelled token means Disconnect or a newer socket ended this loop on purpose.
            if (!ct.IsCancellationRequested) OnError?.Invoke("EventSub connection error: " + ex.Message);
        }
        finally
        {
            // Connection-changed only for *our* generation. If this task belongs to an older
            // generation (a newer Connect or Disconnect already ran), it must not touch IsConnected.
            if (gen == _generation)
            {
                // Read before SetConnected clears it. Only a session that had subscribed
                // successfully is reconnected by the supervisor.
                var wasConnected = IsConnected;
                SetConnected(false);
                // The socket died without Disconnect (network blip / keepalive timeout), so the
                // supervisor carries the reconnect.
                if (wasConnected && !ct.IsCancellationRequested)
                    StartSupervisor(gen);
            }
        }
    }

    /// <summary>
    /// Watches the generation we just lost. If nothing else (Connect/Disconnect/ReconnectAsync)
    /// replaces us within a short grace period, opens a fresh socket.
    /// Exits silently the moment a newer generation owns the socket.
    /// </summary>
    private void StartSupervisor(int deadGen)
    {
        _ = Task.Run(async () =>
        {
            // Backoff after each failed attempt runs 3 s, 6, 12, 24, 48, then stays capped at 60
            // s.
            var delayMs = 3_000;
            while (deadGen == _generation && !IsConnected)
            {
                try { await Task.Delay(delayMs).ConfigureAwait(false); }
                catch { break; }
                // Checked again after the sleep, because Connect, Disconnect or ReconnectAsync may
                // have claimed a newer generation meanwhile.
                if (deadGen != _generation || IsConnected) break;

                var attempt = Interlocked.Increment(ref _reconnectAttempt);
                // The counter is shared by all supervisors and reset by ConnectAsync and by a
                // successful subscription. After 20 attempts the loop ends without another message.
                if (attempt > 20) break;
                OnError?.Invoke($"EventSub connection lost — reconnecting (attempt {attempt})…");
                try
                {
                    var ws = new ClientWebSocket();
                    using (var to = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                        await ws.ConnectAsync(new Uri("wss://eventsub.wss.twitch.tv/ws"), to.Token)
                                .ConfigureAwait(false);
                    // InstallSocket claims a new generation, so this supervisor's dead generation
                    // is retired before its own read loop starts.
                    var cts = InstallSocket(ws, out var newGen);
                    _ = Task.Run(() => ReadLoopAsync(ws, newGen, cts.Token));
                    return; // the new incarnation's read loop owns resubscribe + its own supervision
                }
                catch (Exception)
                {
                    delayMs = Math.Min(delayMs * 2, 60_000);
                }
            }
        });
    }

    /// <summary>Claims a new socket generation and makes it the one Disconnect will tear down.</summary>
    private CancellationTokenSource InstallSocket(ClientWebSocket ws, out int gen)
    {
        lock (_sync)
        {
            // The generation bump and the socket swap happen under one lock, so _ws and _cts
            // always belong to the same generation.
            gen = Interlocked.Increment(ref _generation);
            // Cancelling the previous token ends the old read loop. Its finally block then sees a
            // stale generation and stays quiet.
            try { _cts?.Cancel(); } catch { }
            // The replaced socket and token source are released, as Disconnect does.
            try { _cts?.Dispose(); } catch { }
            try { _ws?.Dispose(); } catch { }
            var cts = new CancellationTokenSource();
            _ws = ws;
            _cts = cts;
            return cts;
        }
    }

    private async Task ProcessMessageAsync(string json, CancellationToken ct)
    {
        // A malformed message, or one without metadata.message_type, throws out to ReadLoopAsync
        // and ends that loop.
        using var doc  = JsonDocument.Parse(json);
        var       root = doc.RootElement;
        var msgType = root.GetProperty("metadata").GetProperty("message_type").GetString();

        switch (msgType)
        {
            case "session_welcome":
                _sessionId = root.GetProperty("payload")
                                  .GetProperty("session")
                                  .GetProperty("id")
                                  .GetString();
                // The subscription must name this session id, so it can only happen after the
                // welcome. On success it marks the client connected.
                await SubscribeAsync(ct);
                break;

            case "session_keepalive":
                break;

            case "session_reconnect":
                // Twitch asks us to move to a new socket; ReconnectAsync swaps it in once it is welcomed.
                var url = root.GetProperty("payload")
                               .GetProperty("session")
                               .GetProperty("reconnect_url")
                               .GetString();
                // Runs alongside this loop. The current socket keeps being read until
                // InstallSocket cancels it.
                ReconnectAsync(url, ct);
                break;

            case "notification":
                // A bad event body is only reported, so one odd redemption does not end the read
                // loop.
                try
                {
                    var ev = root.GetProperty("payload").GetProperty("event");
                    HandleRedemption(ev);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("Could not handle redemption event: " + ex.Message);
                }
                break;
        }
    }

    private void HandleRedemption(JsonElement ev)
    {
        if (!_redemptionsEnabled) return;
        var filter = _rewardIdFilter;
        // With no reward filter nothing is dispatched. Only the one configured reward is ever
        // passed on.
        if (filter == null) return;

        var rewardId = ev.TryGetProperty("reward", out var rw) &&
                       rw.TryGetProperty("id", out var rid) ? rid.GetString() : null;
        // Compared case-insensitively. A missing reward id never matches, because the filter is
        // non-null here.
        if (!string.Equals(rewardId, filter, StringComparison.OrdinalIgnoreCase)) return;

        var login = ev.GetProperty("user_login").GetString() ?? "";
        var input = ev.GetProperty("user_input").GetString() ?? "";
        var redemptionId = ev.TryGetProperty("id", out var ridProp)
            ? ridProp.GetString() ?? ""
            : "";
        // Empty or whitespace input is dropped, and the query passed on is trimmed.
        if (!string.IsNullOrWhiteSpace(input))
            OnRedemption?.Invoke(login, input.Trim(), redemptionId, filter);
    }

    private async Task<bool> SubscribeAsync(CancellationToken ct)
    {
        var body = new
        {
            type    = "channel.channel_points_custom_reward_redemption.add",
            version = "1",
            condition = new { broadcaster_user_id = _broadcasterUserId },
            transport = new { method = "websocket", session_id = _sessionId }
        };

        // A fresh request is built on every call, because an HttpRequestMessage can be sent only
        // once.
        var req = new HttpRequestMessage(HttpMethod.Post,
            "https://api.twitch.tv/helix/eventsub/subscriptions");
        req.Headers.Add("Client-Id",    _clientId);
        req.Headers.Add("Authorization", "Bearer " + _accessToken);
        req.Content = new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        try
        {
            // The subscription request decides whether redemptions will actually arrive, so it gets
            // a hard timeout and every failure is surfaced.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            to.CancelAfter(TimeSpan.FromSeconds(20));
            var resp = await _http.SendAsync(req, to.Token).ConfigureAwait(false);
            var respBody = await resp.Content.ReadAsStringAsync(to.Token).ConfigureAwait(false);
            // Conflict is treated like success, so an already-existing subscription still marks
            // the client connected.
            if (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A session that is back gets the full budget for its next drop.
                Interlocked.Exchange(ref _reconnectAttempt, 0);
                SetConnected(true);
                return true;
            }

            var explanation = resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "403 Forbidden — token is missing channel:read:redemptions scope. Unlink and Link Twitch again."
                : $"{(int)resp.StatusCode} {resp.ReasonPhrase}\n{respBody}";
            OnError?.Invoke("EventSub subscription failed: " + explanation);
            SetConnected(false);
            return false;
        }
        catch (Exception ex)
        {
            OnError?.Invoke("EventSub subscription request failed: " + ex.Message);
            SetConnected(false);
            return false;
        }
    }

    /// <summary>
    /// Tears down the current socket and read loop and reports disconnected.
    /// Safe to call repeatedly.
    /// </summary>
    public void Disconnect()
    {
        // The bump comes first, so a read loop ending because of the cancel below sees a stale
        // generation and does not start a supervisor.
        Interlocked.Increment(ref _generation);
        ClientWebSocket? ws;
        CancellationTokenSource? cts;
        // Taken and cleared under the lock, so each socket and token source is torn down by
        // exactly one caller.
        lock (_sync) { ws = _ws; cts = _cts; _ws = null; _cts = null; }
        try { cts?.Cancel(); } catch { }
        try { cts?.Dispose(); } catch { }
        try { ws?.Abort(); } catch { }
        try { ws?.Dispose(); } catch { }
        // On a repeated call this does nothing, since SetConnected fires only on a change.
        SetConnected(false);
    }

    /// <summary>
    /// Moves a live session to the replacement URL Twitch sent.
    /// Connects, waits for the new socket's own session_welcome, claims the new socket,
    /// re-subscribes to redemptions, then starts its read loop.
    /// </summary>
    private async Task ReconnectAsync(string? url, CancellationToken oldCt)
    {
        var newWs = new ClientWebSocket();
        try
        {
            using var toConnect = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await newWs.ConnectAsync(new Uri(url!), toConnect.Token).ConfigureAwait(false);
            // The welcome is read directly from newWs before any read loop exists. That way its id
            // is used here and not handed to ProcessMessageAsync.
            var welcomeId = await ReadWelcomeSessionIdAsync(newWs).ConfigureAwait(false);
            if (string.IsNullOrEmpty(welcomeId))
            {
                OnError?.Invoke("EventSub reconnect failed: the replacement socket sent no session_welcome.");
                try { newWs.Abort(); } catch { }
                return;
            }
            // Only safe now that a welcome from newWs is confirmed in our hand.
            _sessionId = welcomeId;
            // Claim the socket first so the old read loop's close is not treated as an unexpected drop.
            var cts = InstallSocket(newWs, out var newGen);
            // A failed re-subscribe is reported and leaves IsConnected false, but the new socket
            // is still read.
            if (!await SubscribeAsync(cts.Token).ConfigureAwait(false))
            {
                OnError?.Invoke("EventSub reconnect: re-subscribing to channel point redemptions failed.");
            }
            _ = Task.Run(() => ReadLoopAsync(newWs, newGen, cts.Token));
        }
        catch (Exception ex)
        {
            OnError?.Invoke("EventSub reconnect failed: " + ex.Message);
            try { newWs.Abort(); } catch { }
            try { newWs.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Reads up to five messages within ~20 s looking for a session_welcome
    /// (bounded: a replacement socket that never welcomes must not strand control).
    /// Other messages read here are skipped.
    /// </summary>
    private static async Task<string?> ReadWelcomeSessionIdAsync(ClientWebSocket ws)
    {
        var buffer = new byte[65536];
        var sb = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        using var to = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Every receive counts, partial frames included. A welcome split into five pieces would
        // therefore not be seen.
        for (var frames = 0; frames < 5; frames++)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), to.Token)
                                 .ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0));
            if (!result.EndOfMessage) continue;
            var json = sb.ToString();
            sb.Clear();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.GetProperty("metadata").GetProperty("message_type").GetString();
            if (string.Equals(type, "session_welcome", StringComparison.Ordinal))
                return root.GetProperty("payload").GetProperty("session").GetProperty("id").GetString();
        }
        return null;
    }

    /// <summary>
    /// Events fire only on an actual change. Handler exceptions are swallowed so they cannot break
    /// a read loop or teardown.
    /// </summary>
    private void SetConnected(bool connected)
    {
        if (IsConnected == connected) return;
        IsConnected = connected;
        try
        {
            OnConnectionChanged?.Invoke(connected);
        }
        catch (Exception)
        {
        }
    }

    public void Dispose() => Disconnect();
}
