/*
 * Tests Twitch linking, the role token store, the chat client, EventSub and the program's full
 * request path against the Twitch replacement. The static helpers Link, Joined, Say, BotLines and
 * Reply are also used by SongRequestTests. ConnectProgram sets Program's private settings, calls
 * its ConnectTwitchAsync and waits until chat, and optionally EventSub, are connected. Dispose
 * calls Disconnect, which disposes and clears the program's clients so the next test starts
 * unconnected.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MusicNowPlaying;
using Xunit;

namespace PulseTunes.Tests;

/// <summary>Twitch linking, chat requests and Channel Point redemptions against the Twitch replacement.</summary>
public class TwitchTests : IDisposable
{
    /// <summary>
    /// Fixed client credentials, channel, bot and reward identifiers. SongReward is the reward
    /// ConnectProgram configures; OtherReward stands for any other reward, which the EventSub
    /// filter must drop.
    /// </summary>
    internal const string ClientId = "8r5z2uu1f4hd3y0l7nzg8kp9l7niqk", Secret = "q6c1b5f5k3w2u8a8g9k4n2f9j9n2sf";
    internal const string Channel = "maplewave", Bot = "maplewave_bot", BroadcasterId = "141592653";
    internal const string SongReward = "6b1d4a8e-3f27-4c59-9e10-5a7c2d8f4b31", OtherReward = "c0f9e2a7-81d4-4b6e-a3c5-2e9f7d1b8a44";

    public void Dispose() => Disconnect();

    /// <summary>
    /// Disposes the service first, then the chat and EventSub clients, and nulls each field so
    /// later Get calls return null.
    /// </summary>
    internal static void Disconnect()
    {
        App.Get<SongRequestService?>("_songRequestService")?.Dispose();
        App.Set("_songRequestService", null);
        App.Get<TwitchChatClient?>("_twitchClient")?.Dispose();
        App.Set("_twitchClient", null);
        App.Get<TwitchEventSubClient?>("_eventSubClient")?.Dispose();
        App.Set("_eventSubClient", null);
    }

    /// <summary>Links a role the way the Twitch dialog does, the browser stand-in signing in as login.</summary>
    internal static async Task<string> Link(string role, string login)
    {
        string loginFile = Path.Combine(Env.RepoRoot, "stubs", ".state", "login");
        File.WriteAllText(loginFile, login);
        try
        {
            // 8889 is the fixed callback port used for Twitch authorization.
            var (refresh, error) = await TwitchAuth.AuthorizeAsync(ClientId, Secret, 8889);
            Assert.True(refresh != null, error);
            TwitchTokenStore.Save(role, login, refresh!, ClientId, Secret);
            TwitchTokenCache.Clear(role);
            return refresh!;
        }
        finally { File.Delete(loginFile); }
    }

    /// <summary>Waits until the chat server has the bot in the channel (JOIN follows the login reply).</summary>
    internal static async Task Joined(string channel) =>
        Assert.True(await Env.WaitFor(async () => (await Env.Control.GetStringAsync("twitch/irc")).Contains("\"" + channel + "\"")));

    /// <summary>
    /// Each test uses a fresh viewer name, so replies logged by earlier tests are not counted.
    /// </summary>
    internal static string Viewer() => "viewer" + Guid.NewGuid().ToString("N").Substring(0, 8);

    internal static Task Say(string channel, string user, string text) =>
        Env.Control.PostAsync("twitch/chat", Json(new { channel, user, text }));

    internal static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    internal static async Task<List<string>> BotLines(string channel, string to)
    {
        var log = JsonDocument.Parse(await Env.Control.GetStringAsync("twitch/chat?channel=" + channel)).RootElement;
        // Only bot lines starting with "@name " are kept. The trailing space stops "@ana" from
        // also matching "@anabel".
        return log.EnumerateArray()
            .Where(l => l.GetProperty("user").GetString() == Bot && l.GetProperty("text").GetString()!.StartsWith("@" + to + " "))
            .Select(l => l.GetProperty("text").GetString()!).ToList();
    }

    /// <summary>The bot's reply number <paramref name="count"/> to a viewer.</summary>
    internal static async Task<string> Reply(string channel, string to, int count = 1)
    {
        List<string> lines = new();
        // lines is reread on each poll. For count 2, the wait lasts until at least two replies
        // exist and then returns the second.
        Assert.True(await Env.WaitFor(async () => (lines = await BotLines(channel, to)).Count >= count), $"no reply {count} to {to}");
        return lines[count - 1];
    }

    private static async Task<string> Redeem(string user, string text, string reward = SongReward)
    {
        var resp = await Env.Control.PostAsync("twitch/redeem", Json(new { user, reward_id = reward, text }));
        // The replacement answers with the new redemption's id, which the refund test looks up
        // later.
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
    }

    private static async Task ConnectProgram(bool redemptions)
    {
        await Link("bot", Bot);
        if (redemptions) await Link("broadcaster", Channel);
        await SpotifyLink();
        // These settings are set before ConnectTwitchAsync, which reads them. On failure, the
        // assertion shows _lastEventSubError.
        App.Set("_audioBackend", "spotify");
        App.Set("_twitchChannel", Channel);
        App.Set("_twitchCooldown", 120);
        App.Set("_twitchMaxQueue", 10);
        App.Set("_twitchEnabled", true);
        App.Set("_twitchRedemptionsEnabled", redemptions);
        App.Set("_twitchRewardId", SongReward);
        Assert.True(await App.CallAsync<bool>("ConnectTwitchAsync", Bot, Channel), App.Get<string>("_lastEventSubError"));
        await Joined(Channel);
        if (redemptions)
            Assert.True(await Env.WaitFor(() => Task.FromResult(App.Get<TwitchEventSubClient?>("_eventSubClient")?.IsConnected == true)),
                App.Get<string>("_lastEventSubError"));
    }

    private static async Task SpotifyLink()
    {
        App.Set("_spotifyClientId", "test-spotify-client");
        TokenStore.SaveRefreshToken((await SpotifyAuth.AuthorizeAsync("test-spotify-client", Env.FreePort()))!);
        SpotifyTokenCache.Clear();
    }

    [Fact]
    public async Task Chat_request_is_queued_on_spotify_and_answered()
    {
        await ConnectProgram(redemptions: false);
        string viewer = Viewer();
        await Say(Channel, viewer, "!sr rick astley - never gonna give you up");
        Assert.Equal($"@{viewer} queued: Never Gonna Give You Up — Rick Astley", await Reply(Channel, viewer));
        var queue = JsonDocument.Parse(await Env.Control.GetStringAsync("spotify/queue")).RootElement;
        Assert.Equal("spotify:track:4PTG3Z6ehGkBFwjybzWkR8", queue[queue.GetArrayLength() - 1].GetString());
    }

    [Fact]
    public async Task A_redemption_is_queued()
    {
        await ConnectProgram(redemptions: true);
        // Fixed viewer names are reused across tests, so existing replies are counted first and
        // the test waits for reply before + 1.
        int before = (await BotLines(Channel, "viewer_ana")).Count;
        await Redeem("viewer_ana", "never gonna give you up");
        Assert.Equal("@viewer_ana queued: Never Gonna Give You Up — Rick Astley", await Reply(Channel, "viewer_ana", before + 1));
    }

    [Fact]
    public async Task A_failed_redemption_is_refunded_and_chat_is_told()
    {
        await ConnectProgram(redemptions: true);
        int before = (await BotLines(Channel, "nightowl42")).Count;
        string id = await Redeem("nightowl42", "zzzz qqqq");
        Assert.Equal("@nightowl42 couldn't find that track. Your Channel Points were refunded.", await Reply(Channel, "nightowl42", before + 1));
        var redemptions = JsonDocument.Parse(await Env.Control.GetStringAsync("twitch/redemptions")).RootElement;
        // A refunded redemption must be marked CANCELED in the replacement's redemption list.
        Assert.Equal("CANCELED", redemptions.EnumerateArray().Single(r => r.GetProperty("id").GetString() == id).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Linking_stores_the_role_encrypted_and_the_cache_refreshes_through_it()
    {
        string refresh = await Link("broadcaster", Channel);
        var file = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitch_token.dat"));
        // The stored file must not contain the refresh token as readable text.
        Assert.DoesNotContain(refresh, Encoding.UTF8.GetString(file));
        Assert.Equal(Channel, TwitchTokenStore.Load("broadcaster")!.Login);

        string? access = await TwitchTokenCache.GetAsync("broadcaster", ClientId, Secret);
        Assert.Equal(Channel, await TwitchAuth.GetLoginAsync(ClientId, access!));
        // A second GetAsync serves the cached access token instead of refreshing again.
        Assert.Equal(access, await TwitchTokenCache.GetAsync("broadcaster", ClientId, Secret));
        // The refresh token the service rotated is the one kept for the next start.
        Assert.NotEqual(refresh, TwitchTokenStore.Load("broadcaster")!.RefreshToken);
    }

    [Fact]
    public void Token_store_keeps_roles_apart_and_migrates_a_v2_file()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "twitch_token.dat");
        TwitchTokenStore.DeleteToken();
        TwitchTokenStore.Save("bot", "b", "rb", "c", "s");
        TwitchTokenStore.Save("Broadcaster", "m", "rm", "c", "s");
        // Role names match regardless of case, and Load with no role gives the broadcaster's
        // record.
        Assert.Equal("rb", TwitchTokenStore.Load("BOT")!.RefreshToken);
        Assert.Equal("rm", TwitchTokenStore.Load()!.RefreshToken);
        TwitchTokenStore.DeleteRole("bot");
        Assert.False(TwitchTokenStore.HasRole("bot"));
        Assert.True(TwitchTokenStore.HasRole("broadcaster"));
        TwitchTokenStore.DeleteRole("broadcaster");
        // Deleting the last role removes the file.
        Assert.False(File.Exists(path));

        var v2 = "{\"Role\":\"bot\",\"RefreshToken\":\"old\",\"ClientId\":\"c\",\"ClientSecret\":\"s\",\"Login\":\"m\"}";
        // The single-record v2 file is written DPAPI-protected for the current user. It loads as
        // the broadcaster even though its Role says "bot", and bot then gives null.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(v2), null, DataProtectionScope.CurrentUser));
        Assert.Equal("old", TwitchTokenStore.Load("broadcaster")!.RefreshToken);
        Assert.Null(TwitchTokenStore.Load("bot"));
        TwitchTokenStore.DeleteToken();
    }

    [Fact]
    public async Task Chat_client_refuses_a_bad_token_and_parses_messages()
    {
        using var bad = new TwitchChatClient();
        // A token the server rejects makes ConnectAsync return false.
        Assert.False(await bad.ConnectAsync(Bot, "oauth:not-a-token", Channel));

        await Link("bot", Bot);
        using var chat = new TwitchChatClient();
        // "#Parse_Test " is joined as "parse_test", which is why Joined and Say use the lower-case
        // name without the hash.
        Assert.True(await chat.ConnectAsync(Bot, "oauth:" + await TwitchTokenCache.GetAsync("bot", ClientId, Secret), "#Parse_Test "));
        var got = new TaskCompletionSource<(string, string)>();
        chat.OnMessage += (user, text) => got.TrySetResult((user, text));
        await Joined("parse_test");
        await Say("parse_test", "lofi_lena", "hi :) there");
        // Waits at most 30 s for the message. The text must keep its " :) " intact, not be cut at
        // the colon.
        await Task.WhenAny(got.Task, Task.Delay(30000));
        Assert.Equal(("lofi_lena", "hi :) there"), got.Task.Result);
    }

    [Fact]
    public async Task EventSub_filters_rewards_and_follows_a_reconnect()
    {
        await Link("broadcaster", Channel);
        string token = (await TwitchTokenCache.GetAsync("broadcaster", ClientId, Secret))!;
        using var client = new TwitchEventSubClient();
        var seen = new List<string>();
        client.OnRedemption += (user, input, id, reward) => { lock (seen) seen.Add(input); };
        // Filters on SongReward with redemptions enabled.
        await client.ConnectAsync(ClientId, token, BroadcasterId, SongReward, true);
        Assert.True(await Env.WaitFor(() => Task.FromResult(client.IsConnected)));

        async Task Expect(string marker, params string[] all)
        {
            await Redeem("lofi_lena", marker);
            Assert.True(await Env.WaitFor(() => { lock (seen) return Task.FromResult(seen.Contains(marker)); }), marker);
            lock (seen) Assert.Equal(all, seen);
        }

        // The other reward's redemption must never reach seen, since Expect then requires the list
        // to be exactly "first".
        await Redeem("lofi_lena", "hydrate", OtherReward);
        await Expect("first", "first");

        // Disabled, then moved to a new socket: the session_reconnect is read after the
        // notification, so once the move is done the notification has been ignored.
        client.UpdateFilters(SongReward, false);
        await Redeem("lofi_lena", "while disabled");
        // Records the session ids before the reconnect. The wait below lasts until none of those
        // ids remain and at least one new session exists.
        var before = JsonDocument.Parse(await Env.Control.GetStringAsync("twitch/eventsub/sessions")).RootElement
            .EnumerateArray().Select(s => s.GetProperty("id").GetString()).ToList();
        await Env.Control.PostAsync("twitch/eventsub/reconnect", null);
        Assert.True(await Env.WaitFor(async () =>
        {
            var sessions = JsonDocument.Parse(await Env.Control.GetStringAsync("twitch/eventsub/sessions")).RootElement.EnumerateArray().ToList();
            return sessions.All(s => !before.Contains(s.GetProperty("id").GetString())) && sessions.Count > 0;
        }));
        // Redemptions are enabled again only after the move, so "while disabled" must not appear
        // in seen.
        client.UpdateFilters(SongReward, true);
        await Expect("after reconnect", "first", "after reconnect");
    }
}
