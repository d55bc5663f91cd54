/*
 * Tests the song request rules of SongRequestService over a real chat connection to the Twitch
 * replacement, with a backend whose answers each test sets. Start links the bot, joins a fresh
 * channel and wraps the chat client with the service. Tests then post viewer lines through Say and
 * read the bot's answers through Reply and BotLines, which come from TwitchTests. The backend's
 * Calls count shows whether a request reached it or was refused before it.
 */
using System.Text.RegularExpressions;
using MusicNowPlaying;
using Xunit;
using static PulseTunes.Tests.TwitchTests;

namespace PulseTunes.Tests;

/// <summary>The request rules, on a real chat connection, with a backend that answers as told.</summary>
public class SongRequestTests : IDisposable
{
    /// <summary>
    /// Calls is raised with Interlocked because the service may call in from the chat client's
    /// thread. By default Answer succeeds and echoes the query back as the title, with the artist
    /// "Artist".
    /// </summary>
    private sealed class ScriptedBackend : IAudioBackend
    {
        public string Name => "Scripted";
        public int Calls;
        public Func<string, (bool, string, string, string)> Answer = q => (true, q, "Artist", "");

        public Task<(bool ok, string title, string artist, string error)> EnqueueAsync(string query)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(Answer(query));
        }
    }

    /// <summary>
    /// Each test instance gets a random channel, so bot lines logged by earlier tests on the shared
    /// server never match this test's viewers.
    /// </summary>
    private readonly string _channel = "rules" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly ScriptedBackend _backend = new();
    private TwitchChatClient? _chat;
    private SongRequestService? _service;

    public void Dispose()
    {
        _service?.Dispose();
        _chat?.Dispose();
    }

    /// <summary>
    /// The steps run in order: link the bot, connect with a fresh access token, and wait for Joined
    /// before creating the service. Without the wait, the first Say could be posted before the bot
    /// is in the channel.
    /// </summary>
    private async Task<SongRequestService> Start(int cooldown, int maxQueue)
    {
        await Link("bot", Bot);
        var creds = TwitchTokenStore.Load("bot")!;
        _chat = new TwitchChatClient();
        Assert.True(await _chat.ConnectAsync(Bot, "oauth:" + await TwitchTokenCache.GetAsync("bot", creds.ClientId, creds.ClientSecret), _channel));
        await Joined(_channel);
        _service = new SongRequestService(_chat, _backend);
        _service.Configure(cooldown, maxQueue);
        return _service;
    }

    [Fact]
    public async Task Cooldown_tells_the_seconds_left_and_a_full_queue_is_refused()
    {
        await Start(cooldown: 120, maxQueue: 2);
        string ana = Viewer(), bob = Viewer(), cat = Viewer();
        await Say(_channel, ana, "!sr first song");
        Assert.Equal($"@{ana} queued: first song — Artist", await Reply(_channel, ana));
        await Say(_channel, ana, "!sr second song");
        // Reply number 2 is ana's second answer. It may say 119 or 120 because up to a second can
        // pass between her two requests.
        Assert.Matches(new Regex($"^@{ana} wait (119|120)s before requesting again\\.$"), await Reply(_channel, ana, 2));

        await Say(_channel, bob, "!sr third song");
        await Reply(_channel, bob);
        await Say(_channel, cat, "!sr fourth song");
        // With maxQueue 2, ana's first request and bob's fill the queue, so cat is refused. Calls
        // equal to 2 shows that neither cat's request nor ana's cooled-down one reached the
        // backend.
        Assert.Equal($"@{cat} the queue is full (2 max). Try again later.", await Reply(_channel, cat));
        Assert.Equal(2, _backend.Calls);
    }

    [Fact]
    public async Task Disabled_requests_are_answered_and_a_bare_command_is_ignored()
    {
        var service = await Start(cooldown: 0, maxQueue: 10);
        string ana = Viewer();
        service.Enabled = false;
        await Say(_channel, ana, "!sr anything");
        Assert.Equal($"@{ana} song requests are currently disabled.", await Reply(_channel, ana));
        service.Enabled = true;
        // A bare "!sr" and plain chat must draw no answer. "!SR marker" shows the command is
        // matched regardless of case, and waiting for its reply (number 2) ensures the lines
        // before it were already handled.
        await Say(_channel, ana, "!sr");
        await Say(_channel, ana, "hello chat");
        await Say(_channel, ana, "!SR marker");
        Assert.Equal($"@{ana} queued: marker — Artist", await Reply(_channel, ana, 2));
        Assert.Equal(1, _backend.Calls);
        Assert.Equal(2, (await BotLines(_channel, ana)).Count);
    }

    [Fact]
    public async Task A_failed_request_frees_its_slot_and_the_cooldown()
    {
        await Start(cooldown: 120, maxQueue: 1);
        string ana = Viewer();
        // The backend's error text is relayed after the mention. With a 120 s cooldown and a queue
        // of 1, the next request still queues only if the failure kept neither the slot nor the
        // cooldown.
        _backend.Answer = q => (false, "", "", "couldn't find that track");
        await Say(_channel, ana, "!sr nothing");
        Assert.Equal($"@{ana} couldn't find that track", await Reply(_channel, ana));
        _backend.Answer = q => (true, q, "Artist", "");
        await Say(_channel, ana, "!sr something");
        Assert.Equal($"@{ana} queued: something — Artist", await Reply(_channel, ana, 2));
    }

    [Fact]
    public async Task Now_playing_is_announced_once_for_the_normalized_title()
    {
        var service = await Start(cooldown: 0, maxQueue: 10);
        string ana = Viewer();
        _backend.Answer = q => (true, "Song Title (Remastered 2011)", "Band", "");
        await Say(_channel, ana, "!sr song title");
        await Reply(_channel, ana);
        service.OnTrackChanged("Other Song", "Band");
        service.OnTrackChanged("song title - remastered", "Band");
        Assert.Equal($"@{ana} your song is now playing: Song Title (Remastered 2011) — Band", await Reply(_channel, ana, 2));
        service.OnTrackChanged("Song Title", "Band");
        await Say(_channel, ana, "!sr marker");
        await Reply(_channel, ana, 3);
        Assert.Equal(3, (await BotLines(_channel, ana)).Count);
        Assert.Equal(1, service.PendingCount);
    }

    [Fact]
    public async Task A_redemption_delivered_twice_within_5_s_is_handled_once()
    {
        var service = await Start(cooldown: 120, maxQueue: 10);
        string ana = Viewer();
        // The repeat of r1 differs only in case and padding and is dropped. r2 still reaches the
        // backend despite the 120 s cooldown, so there are two calls and two replies.
        await service.HandleRedemptionRequestAsync(ana, "some song", "r1");
        await service.HandleRedemptionRequestAsync(ana, " Some Song ", "r1");
        await service.HandleRedemptionRequestAsync(ana, "other song", "r2");
        await Reply(_channel, ana, 2);
        Assert.Equal(2, _backend.Calls);
        Assert.Equal(2, (await BotLines(_channel, ana)).Count);
    }
}
