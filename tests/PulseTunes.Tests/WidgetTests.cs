/*
 * Checks the web widget feed end to end, plus the configuration and listener code behind it. The
 * first test copies the built program to a fresh temporary folder and runs it under mono on a
 * chosen port. It reads WebSocket messages while rewriting media_session.json. The other tests
 * call private members in-process through App, sharing the config file in the test output folder
 * and the _currentPort field.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace PulseTunes.Tests;

public class WidgetTests
{
    /// <summary>The built program, started as a user starts it, feeds the media session to a widget.</summary>
    [Fact]
    public async Task Widget_feed_follows_the_media_session()
    {
        // The folder above the test output folder names the build configuration, so a Debug run
        // picks up src/bin/Debug/net48.
        string build = Path.Combine(Env.RepoRoot, "src", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name, "net48");
        string dir = Path.Combine(Path.GetTempPath(), "widget_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The program and its libraries only: no session, settings or tokens from runs by hand.
        foreach (var file in Directory.GetFiles(build).Where(f => f.EndsWith(".dll") || f.Contains(".exe")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        int port = Env.FreePort();
        File.WriteAllText(Path.Combine(dir, "PulseTunes.config"), $"port={port}\n");
        byte[] cover = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 };
        // These bytes matter only because the feed must return them base64-encoded as albumArt.
        File.WriteAllBytes(Path.Combine(dir, "cover.png"), cover);
        string session = Path.Combine(dir, "media_session.json");

        var app = Process.Start(new ProcessStartInfo("mono", "PulseTunes.exe") { WorkingDirectory = dir, UseShellExecute = false })!;
        try
        {
            using var http = new HttpClient();
            // A plain HTTP request to the WebSocket port gets 400 once the listener is up, which
            // serves as the readiness signal.
            Assert.True(await Env.WaitFor(async () =>
                (await http.GetAsync($"http://127.0.0.1:{port}/")).StatusCode == HttpStatusCode.BadRequest));

            File.WriteAllText(session, "{\"app\":\"Spotify.exe\",\"title\":\"Song A\",\"artist\":\"Artist A\",\"album\":\"Album A\",\"status\":\"Playing\",\"thumbnail\":\"cover.png\"}");
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            JsonElement msg;
            // Messages without a title are skipped until the first track message arrives.
            do msg = JsonDocument.Parse(await Env.Receive(ws)).RootElement;
            while (!msg.TryGetProperty("title", out _));
            Assert.Equal("Song A", msg.GetProperty("title").GetString());
            Assert.Equal("Artist A", msg.GetProperty("artist").GetString());
            Assert.Equal("Album A", msg.GetProperty("album").GetString());
            Assert.True(msg.GetProperty("isPlaying").GetBoolean());
            Assert.Equal(Convert.ToBase64String(cover), msg.GetProperty("albumArt").GetString());

            // Paused and with no thumbnail, the next message reports isPlaying false and a JSON
            // null albumArt.
            File.WriteAllText(session, "{\"app\":\"Spotify.exe\",\"title\":\"Song A\",\"artist\":\"Artist A\",\"album\":\"Album A\",\"status\":\"Paused\"}");
            msg = JsonDocument.Parse(await Env.Receive(ws)).RootElement;
            Assert.False(msg.GetProperty("isPlaying").GetBoolean());
            Assert.Equal(JsonValueKind.Null, msg.GetProperty("albumArt").ValueKind);

            File.Delete(session);
            Assert.Equal("{}", await Env.Receive(ws));
        }
        finally
        {
            // The process is killed even when an assertion fails, and up to ten seconds are
            // allowed for it to exit before the folder is deleted; a failed delete is ignored.
            app.Kill();
            app.WaitForExit(10000);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    private static void LoadConfig(params string[] lines)
    {
        // Known values are set first, so each assertion shows whether a config line changed a
        // field or left it alone.
        App.Set("_currentPort", 8088);
        App.Set("_twitchEnabled", true);
        App.Set("_youtubePlayerVisible", true);
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PulseTunes.config"), lines);
        App.Call("LoadConfig");
    }

    [Fact]
    public void Config_is_written_with_defaults_and_read_back()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PulseTunes.config");
        // With no file, loading writes one holding the current port and the defaults; editing the
        // port line and loading again reads it back.
        File.Delete(path);
        App.Set("_currentPort", 8088);
        App.Call("LoadConfig");
        var lines = File.ReadAllLines(path);
        Assert.Contains("port=8088", lines);
        Assert.Contains("audio_backend=spotify", lines);

        File.WriteAllLines(path, lines.Select(l => l == "port=8088" ? "port=9001" : l));
        App.Call("LoadConfig");
        Assert.Equal(9001, App.Get<int>("_currentPort"));
    }

    [Fact]
    public void Config_rules()
    {
        // Ports 80 and 65536 are rejected and leave 8088, while 1024 is accepted.
        LoadConfig("port=80");
        Assert.Equal(8088, App.Get<int>("_currentPort"));
        LoadConfig("port=65536");
        Assert.Equal(8088, App.Get<int>("_currentPort"));
        // Only lower-case true turns Twitch on, so True reads as false. The player flag instead
        // stays true for no and changes only on false. The value is everything after the first
        // equals sign, so a=b survives whole.
        LoadConfig("port=1024", "twitch_enabled=True", "youtube_player_visible=no", "youtube_bg_playlist=a=b", "=x");
        Assert.Equal(1024, App.Get<int>("_currentPort"));
        Assert.False(App.Get<bool>("_twitchEnabled"));
        Assert.True(App.Get<bool>("_youtubePlayerVisible"));
        Assert.Equal("a=b", App.Get<string>("_ytBgPlaylist"));
        LoadConfig("twitch_enabled=true", "youtube_player_visible=false");
        Assert.True(App.Get<bool>("_twitchEnabled"));
        Assert.False(App.Get<bool>("_youtubePlayerVisible"));
    }

    [Fact]
    public async Task Change_port_rebinds_and_closes_the_old_port()
    {
        int oldPort = Env.FreePort(), newPort = Env.FreePort();
        App.Set("_currentPort", oldPort);
        try
        {
            Assert.True((bool)App.Call("StartWebSocketServer")!);
            Assert.True((bool)App.Call("ChangePort", newPort)!);
            Assert.Equal(newPort, App.Get<int>("_currentPort"));

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{newPort}/"), CancellationToken.None);
            Assert.Equal(WebSocketState.Open, ws.State);
            using var old = new ClientWebSocket();
            await Assert.ThrowsAnyAsync<Exception>(() => old.ConnectAsync(new Uri($"ws://127.0.0.1:{oldPort}/"), CancellationToken.None));
        }
        finally
        {
            App.Call("CleanupWebSocketServer");
        }
    }

    [Fact]
    public void A_busy_port_is_refused_with_its_reason()
    {
        // Port 0 lets the system pick a free port, which this listener then holds.
        var busy = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            int port = ((IPEndPoint)busy.LocalEndpoint).Port;
            var args = new object?[] { port, null, null };
            // The second and third slots are out parameters that reflection writes back into the
            // array: no listener and the refusal message.
            Assert.False((bool)App.Call("StartListenerOn", args)!);
            Assert.Null(args[1]);
            Assert.Contains($"Port {port} is already in use", (string)args[2]!);
        }
        finally { busy.Stop(); }
    }
}
