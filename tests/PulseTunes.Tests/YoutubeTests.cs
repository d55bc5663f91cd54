/*
 * Drives the YouTube player window and its backend, created the way the program creates them, and
 * checks which tracks start and when. Every OnTrackStarted event is recorded with its time in
 * _started, under a lock because it may arrive off the test thread. Started waits for a given
 * count, and Settled guards Skip and Play Now. Hooks such as ResolvePlaylist and PrepareVideo are
 * replaced to script failures and pauses. Dispose resets the program statics the tests change.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using MusicNowPlaying;
using Xunit;
using static PulseTunes.Tests.TwitchTests;
using static PulseTunes.Tests.Ui;

namespace PulseTunes.Tests;

/// <summary>
/// YouTube requests played by the player window, on the tests' UI thread, against the YouTube
/// replacement (tracks of a few seconds; the NAudio stand-in plays them in real time).
/// </summary>
public class YoutubeTests : IDisposable
{
    /// <summary>
    /// This playlist resolves with Sunrise Over Harbor Lights first and Mountain Echo after it; the
    /// next one resolves to nothing, as a private one does.
    /// </summary>
    private const string ChillMix = "https://www.youtube.com/playlist?list=PLpoevbLJoLoaeTOdoe5c3veGprQFnIiU7";
    private const string PrivateMix = "https://www.youtube.com/playlist?list=PLpmmICiBlrDp37eCZ32JgdPI1af7W2pkA";
    private readonly List<(string Title, string Artist, string? Art, TimeSpan At)> _started = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private YoutubePlayerForm? _player;

    /// <summary>
    /// The private async method is started inside OnUi, and the continuation gives a task that
    /// completes when it finishes, faulted or not.
    /// </summary>
    private static Task CallOnUi(YoutubePlayerForm player, string method, params object[] args) =>
        OnUi(() => { var t = (Task)typeof(YoutubePlayerForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(player, args)!; return t.ContinueWith(_ => 0); });

    /// <summary>The player and its backend as the program creates and joins them, kept hidden.</summary>
    private async Task<(YoutubePlayerForm, YoutubeBackend)> NewPlayer()
    {
        // Hidden and with the background playlist off, a new player plays only what a test queues.
        App.Set("_youtubePlayerVisible", false);
        App.Set("_ytBgEnabled", false);
        await OnUi(() => App.Call("EnsureYoutubePlayerCreated"));
        _player = App.Get<YoutubePlayerForm>("_youtubePlayer");
        Watch(_player);
        return (_player, App.Get<YoutubeBackend>("_youtubeBackend"));
    }

    private void Watch(YoutubePlayerForm player) =>
        player.OnTrackStarted += (title, artist, art) => { lock (_started) _started.Add((title, artist, art, _clock.Elapsed)); };

    private async Task<List<string>> Started(int count)
    {
        // Tracks play in real time, so the wait allows 90 seconds, and a timeout lists the titles
        // started so far.
        Assert.True(await Env.WaitFor(() => { lock (_started) return Task.FromResult(_started.Count >= count); }, 90),
            "started: " + string.Join(", ", Titles()));
        return Titles();
    }

    private List<string> Titles() { lock (_started) return _started.Select(s => s.Title).ToList(); }

    /// <summary>
    /// Waits until the track that just started is playing: the player drops Skip and Play Now
    /// while it is still starting one.
    /// </summary>
    private static async Task Settled(YoutubePlayerForm player)
    {
        var advancing = typeof(YoutubePlayerForm).GetField("_isAdvancing", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True(await Env.WaitFor(() => Task.FromResult(!(bool)advancing.GetValue(player)!)));
    }

    /// <summary>
    /// Queued downloads land in the temp folder under this prefix. Tests compare against a snapshot
    /// taken first, so older files don't count.
    /// </summary>
    private static string[] TempFiles() => Directory.GetFiles(Path.GetTempPath(), "pulse_tunes_*");

    public void Dispose()
    {
        TwitchTests.Disconnect();
        var player = _player ?? App.Get<YoutubePlayerForm?>("_youtubePlayer");
        if (player != null) OnUi(() => { player.Shutdown(); player.Dispose(); }).Wait();
        App.Set("_youtubePlayer", null);
        App.Set("_youtubeBackend", null);
        App.Set("_youtubeIsPlaying", false);
        App.Set("_audioBackend", "spotify");
    }

    [Fact]
    public async Task Chat_request_plays_in_the_player_and_the_widget_shows_it()
    {
        await Link("bot", Bot);
        App.Set("_audioBackend", "youtube");
        App.Set("_youtubePlayerVisible", false);
        App.Set("_twitchRedemptionsEnabled", false);
        App.Set("_twitchEnabled", true);
        // No cooldown and room in the queue let the same viewer's second request reach the search
        // instead of being refused.
        App.Set("_twitchCooldown", 0);
        App.Set("_twitchMaxQueue", 10);
        App.Set("_ytBgEnabled", false);
        // Connecting on the UI thread brings up the player read just after; on failure the last
        // EventSub error is shown.
        Assert.True(await OnUi(() => App.CallAsync<bool>("ConnectTwitchAsync", Bot, Channel)), App.Get<string>("_lastEventSubError"));
        await Joined(Channel);
        var player = App.Get<YoutubePlayerForm>("_youtubePlayer");
        Watch(player);

        string viewer = Viewer();
        await Say(Channel, viewer, "!sr rick astley never gonna");
        Assert.Equal($"@{viewer} queued: Never Gonna Give You Up — Rick Astley", await Reply(Channel, viewer));
        await Started(1);
        lock (_started) Assert.Equal(("Never Gonna Give You Up", "Rick Astley"), (_started[0].Title, _started[0].Artist));
        lock (_started) Assert.False(string.IsNullOrEmpty(_started[0].Art));
        Assert.True(await Env.WaitFor(() => Task.FromResult(App.Get<string>("_lastTitle") == "Never Gonna Give You Up")));
        Assert.False(player.Visible);

        Assert.Equal($"@{viewer} your song is now playing: Never Gonna Give You Up — Rick Astley", await Reply(Channel, viewer, 2));

        await Say(Channel, viewer, "!sr zzzz qqqq");
        Assert.Equal($"@{viewer} couldn't find that on YouTube", await Reply(Channel, viewer, 3));
    }

    [Fact]
    public async Task Requests_play_in_order_for_their_length_and_skip_advances_once()
    {
        var (player, backend) = await NewPlayer();
        var before = TempFiles();
        foreach (var id in new[] { "fDLkDmWJ6Uu", "lBDdz1C5Jau", "2RJtBRnlWmT", "odJFCrnl2ed" })
            Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=" + id)).ok);
        // Waiting for the second start and then for it to settle makes the skip land on the second
        // track instead of being dropped.
        await Started(2);
        await Settled(player);
        // True makes this a skip. It must advance exactly once, so the third queued track plays
        // and the fourth follows.
        await CallOnUi(player, "PlayNextAsync", true);
        var titles = await Started(4);
        Assert.Equal(new[] { "Mountain Echo", "Sunrise Over Harbor Lights", "Neon Arcade Nights", "Together Forever" }, titles);
        // The first track lasts about four seconds, so a gap of at least 3.9 seconds shows it
        // played to the end.
        lock (_started) Assert.True(_started[1].At - _started[0].At >= TimeSpan.FromSeconds(3.9), "a 4 s track ended early");
        // Eight more seconds with no new start shows nothing plays once the queue empties; then
        // every downloaded file must be gone.
        await Task.Delay(8000);
        Assert.Equal(4, Titles().Count);
        Assert.True(await Env.WaitFor(() => Task.FromResult(TempFiles().Except(before).Count() == 0)));
    }

    [Fact]
    public async Task Background_playlist_plays_when_the_queue_empties_and_a_request_cuts_in()
    {
        var (player, backend) = await NewPlayer();
        // With the background playlist on, the single request is followed by the playlist's two
        // tracks, and a later request plays next.
        await OnUi(() => player.RestoreFallbackConfig(ChillMix, true));
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=fDLkDmWJ6Uu")).ok);
        Assert.Equal(new[] { "Mountain Echo", "Sunrise Over Harbor Lights", "Mountain Echo" }, await Started(3));
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=odJFCrnl2ed")).ok);
        Assert.Equal("Together Forever", (await Started(4))[3]);
    }

    [Fact]
    public async Task Play_now_puts_the_playlist_first_track_at_the_front()
    {
        var (player, backend) = await NewPlayer();
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=CPhDeOZIiBO")).ok);
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=odJFCrnl2ed")).ok);
        await Started(1);
        await Settled(player);
        // False sets the playlist without background play; Play Now then puts its first track
        // ahead of the queued request.
        await OnUi(() => player.RestoreFallbackConfig(ChillMix, false));
        await CallOnUi(player, "PlayNowAsync");
        Assert.Equal(new[] { "Lofi Study Session (Long Mix)", "Sunrise Over Harbor Lights", "Together Forever" }, await Started(3));
    }

    [Fact]
    public async Task Private_playlists_and_failed_tracks_are_skipped_and_blanks_get_defaults()
    {
        var (player, backend) = await NewPlayer();
        Assert.Empty(await backend.ResolvePlaylistAsync(PrivateMix));
        Assert.Null(await backend.ResolvePlayNowFromPlaylistAsync(PrivateMix));

        // The first entry never starts because its video fails to prepare. The second comes back
        // with a blank title and artist, so the playlist title is used and the empty artist
        // becomes YouTube. The third's prepared names replace the playlist's.
        player.ResolvePlaylist = _ => Task.FromResult(new List<(string VideoId, string Title, string Artist)>
            { ("zzzzzzzzzzz", "Gone", "Nobody"), ("fDLkDmWJ6Uu", "From the playlist", ""), ("lBDdz1C5Jau", "Old name", "Old channel") });
        player.PrepareVideo = async id =>
        {
            var prepared = await backend.PrepareVideoAsync(id, "", "");
            return id == "fDLkDmWJ6Uu" ? (prepared.FilePath, "", "", null) : prepared;
        };
        await OnUi(() => player.RestoreFallbackConfig("any playlist", true));
        await CallOnUi(player, "PlayNextAsync", false);
        await Started(2);
        lock (_started)
        {
            Assert.Equal(("From the playlist", "YouTube"), (_started[0].Title, _started[0].Artist));
            Assert.Equal(("Sunrise Over Harbor Lights", "Marlow Tide"), (_started[1].Title, _started[1].Artist));
        }
    }

    [Fact]
    public async Task A_track_that_fails_to_open_is_skipped_and_the_advance_after_it_keeps_the_guard()
    {
        var (player, backend) = await NewPlayer();
        var resolving = new TaskCompletionSource<bool>();
        var release = new TaskCompletionSource<bool>();
        // The first signal shows the background advance has begun resolving; the second holds it
        // there until the request below is queued.
        player.ResolvePlaylist = async url => { resolving.TrySetResult(true); await release.Task; return await backend.ResolvePlaylistAsync(url); };
        await OnUi(() => player.RestoreFallbackConfig(ChillMix, true));
        // This path doesn't exist, so opening fails and a Playback Error box appears; the start
        // event still fires for it, as the expected list shows.
        await OnUi(() => player.Enqueue(Path.Combine(Path.GetTempPath(), "pulse_tunes_missing.mp4"), "Broken", "Nobody"));
        // The user closes the error box; the player goes on to the background playlist.
        Assert.True(await Env.WaitFor(() => OnUi(() =>
        {
            // Each poll closes any visible error box on the UI thread and ends once resolving has
            // begun.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Playback Error" && f.Visible).ToList()) box.Close();
            return Task.FromResult(resolving.Task.IsCompleted);
        })));

        // A request arriving while that advance resolves the playlist waits for it.
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=odJFCrnl2ed")).ok);
        release.SetResult(true);
        // The held advance finishes with the playlist's first track, so the request plays after
        // it.
        Assert.Equal(new[] { "Broken", "Sunrise Over Harbor Lights", "Together Forever" }, await Started(3));
    }

    [Fact]
    public async Task Shutdown_stops_playback_and_deletes_the_queued_files()
    {
        var (player, backend) = await NewPlayer();
        var before = TempFiles();
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=CPhDeOZIiBO")).ok);
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=odJFCrnl2ed")).ok);
        await Started(1);
        Assert.Equal(2, TempFiles().Except(before).Count());
        await Settled(player);
        await OnUi(player.Shutdown);
        Assert.Empty(TempFiles().Except(before));

        // Switching the backend away and back reuses the player: new requests play and advance.
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=fDLkDmWJ6Uu")).ok);
        Assert.True((await backend.EnqueueAsync("https://www.youtube.com/watch?v=lBDdz1C5Jau")).ok);
        // The list still holds the start from before Shutdown; Together Forever never plays
        // because Shutdown emptied the queue.
        Assert.Equal(new[] { "Lofi Study Session (Long Mix)", "Mountain Echo", "Sunrise Over Harbor Lights" }, await Started(3));
    }
}
