/*
 * Tests Spotify linking, the access-token cache and queueing against the Spotify replacement,
 * which is reached through Env.Control. Link authorizes once per run and keeps the refresh token
 * in a static field. It then saves that token, clears the cache and returns a fresh access token.
 * LastQueued reads the replacement's queue to see what was added. SetPlayer changes the fake
 * player's state, and Dispose sets it back to active, Premium and reachable after every test so
 * that a refusal does not carry over.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MusicNowPlaying;
using Xunit;

namespace PulseTunes.Tests;

/// <summary>Linking and queueing through the Spotify replacement, the browser stand-in approving.</summary>
public class SpotifyTests : IDisposable
{
    private const string ClientId = "test-spotify-client";
    private const string NeverGonna = "spotify:track:4PTG3Z6ehGkBFwjybzWkR8";
    private static string? _refreshToken;

    public void Dispose() => SetPlayer("{\"active\":true,\"premium\":true,\"down\":false}").Wait();

    private static Task SetPlayer(string json) =>
        Env.Control.PostAsync("spotify/player", new StringContent(json, Encoding.UTF8, "application/json"));

    private static async Task<string> Link()
    {
        // Browser authorization runs only while _refreshToken is null; the first test sets it to
        // null to force a new link.
        _refreshToken ??= await SpotifyAuth.AuthorizeAsync(ClientId, Env.FreePort());
        Assert.NotNull(_refreshToken);
        TokenStore.SaveRefreshToken(_refreshToken!);
        SpotifyTokenCache.Clear();
        return (await SpotifyTokenCache.GetAsync(ClientId))!;
    }

    private static async Task<string?> LastQueued()
    {
        var queue = JsonDocument.Parse(await Env.Control.GetStringAsync("spotify/queue")).RootElement;
        int n = queue.GetArrayLength();
        // Returns null for an empty queue; otherwise returns the last entry, which is the most
        // recently queued track.
        return n == 0 ? null : queue[n - 1].GetString();
    }

    [Fact]
    public async Task Link_stores_the_refresh_token_and_the_cache_serves_one_access_token_until_cleared()
    {
        _refreshToken = null;
        string token = await Link();
        Assert.Equal(_refreshToken, TokenStore.LoadRefreshToken());
        // The token file must not hold the refresh token as plain UTF-8 text.
        Assert.NotEqual(_refreshToken, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spotify_token.dat"))));
        Assert.Equal(token, await SpotifyTokenCache.GetAsync(ClientId));
        SpotifyTokenCache.Clear();
        // Once the cache is cleared, the next GetAsync fetches a new access token instead of the
        // cached one.
        Assert.NotEqual(token, await SpotifyTokenCache.GetAsync(ClientId));

        TokenStore.DeleteToken();
        SpotifyTokenCache.Clear();
        Assert.False(TokenStore.HasToken());
        // With the stored token deleted and the cache empty, GetAsync has nothing to refresh from
        // and gives null.
        Assert.Null(await SpotifyTokenCache.GetAsync(ClientId));
    }

    [Fact]
    public async Task A_request_is_queued_as_the_matching_catalog_track()
    {
        string token = await Link();
        var backend = new SpotifyBackend(() => SpotifyTokenCache.GetAsync(ClientId));
        var (ok, title, artist, error) = await backend.EnqueueAsync("rick astley - never gonna give you up");
        Assert.True(ok, error);
        Assert.Equal(("Never Gonna Give You Up", "Rick Astley"), (title, artist));
        Assert.Equal(NeverGonna, await LastQueued());
    }

    [Fact]
    public async Task Search_rules()
    {
        string token = await Link();
        foreach (var query in new[] { "never gonna give you up - rick astley", "never gonna give" })
        {
            // Both the "title - artist" form and a partial title alone must resolve to the same
            // catalog track.
            var (ok, _, _, error) = await SpotifyQueue.AddToQueueAsync(token, query);
            Assert.True(ok, query + ": " + error);
            Assert.Equal(NeverGonna, await LastQueued());
        }
        Assert.Equal("couldn't find that track", (await SpotifyQueue.AddToQueueAsync(token, "zzzz qqqq")).Error);
        // A token the service does not know finds nothing rather than queueing blind.
        Assert.Equal("couldn't find that track", (await SpotifyQueue.AddToQueueAsync("expired", "never gonna give")).Error);
    }

    [Fact]
    public async Task Player_refusals_and_a_missing_link_each_give_their_message()
    {
        string token = await Link();
        await SetPlayer("{\"active\":false}");
        Assert.Contains("no active Spotify device", (await SpotifyQueue.AddToQueueAsync(token, "never gonna give")).Error);
        await SetPlayer("{\"active\":true,\"premium\":false}");
        var refused = await SpotifyQueue.AddToQueueAsync(token, "never gonna give");
        Assert.Contains("Premium", refused.Error);
        // The Premium refusal still names the track, so the search ran before the player refused.
        Assert.Equal("Never Gonna Give You Up", refused.TrackName);
        await SetPlayer("{\"down\":true}");
        Assert.Contains("couldn't reach Spotify", (await SpotifyQueue.AddToQueueAsync(token, "never gonna give")).Error);

        // An empty token, or a backend whose token source gives null, is reported as not linked.
        Assert.Contains("not linked", (await SpotifyQueue.AddToQueueAsync("", "never gonna give")).Error);
        var unlinked = await new SpotifyBackend(() => Task.FromResult<string?>(null)).EnqueueAsync("never gonna give");
        Assert.False(unlinked.ok);
        Assert.Contains("not linked", unlinked.error);
    }
}
