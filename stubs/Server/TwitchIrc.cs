// Stands in for Twitch chat: the IRC server irc.chat.twitch.tv:6697 (TLS), a small working relay.
// PASS oauth:<token> must be a token this server issued to the NICK's login with chat:read and
// chat:edit. JOIN/PART, PRIVMSG relayed to the channel's other members and logged, PING/PONG both
// ways (the server pings every 60 s); other commands are ignored.
// Control: POST/GET /twitch/chat (viewers speak, read the log), GET /twitch/irc.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static partial class Twitch
{
    const int IrcPort = 6697;
    const int PingEvery = 60;

    class IrcClient
    {
        public StreamWriter Writer = null!;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public string Pass = "";
        public string Nick = "";
        public bool Authed;
        public readonly HashSet<string> Channels = new();
        public DateTime? LastPing, LastPong;
    }

    class ChatLine
    {
        public string Channel = "", User = "", Text = "";
        public DateTime At = DateTime.UtcNow;
    }

    static readonly List<IrcClient> IrcClients = new();
    static readonly List<ChatLine> ChatLog = new();

    static void MapIrc(WebApplication app, X509Certificate2 cert)
    {
        var listener = new TcpListener(IPAddress.Loopback, IrcPort);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => IrcSession(tcp, cert));
            }
        });
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(PingEvery));
                await PingAll();
            }
        });

        // A viewer (or anyone) says text in a channel: {"channel","user","text"}.
        app.MapPost("/twitch/chat", async (HttpRequest req) =>
        {
            var body = await ReadJson(req);
            string channel = Chan(Str(body, "channel") ?? ""), user = (Str(body, "user") ?? "").Trim().ToLowerInvariant();
            string text = Str(body, "text") ?? "";
            if (channel == "" || user == "" || text == "")
                return Results.BadRequest(new { error = "channel, user and text are required" });
            int delivered = await Say(channel, user, text, null);
            return Results.Json(new { delivered });
        }).RequireHost("*:8077");

        app.MapGet("/twitch/chat", (HttpRequest req) =>
        {
            string channel = Chan(req.Query["channel"].ToString());
            lock (Gate) return Results.Json(ChatLog.Where(l => channel == "" || l.Channel == channel)
                .Select(l => new { channel = l.Channel, user = l.User, text = l.Text, at = Stamp(l.At) }).ToList());
        }).RequireHost("*:8077");

        app.MapGet("/twitch/irc", () =>
        {
            lock (Gate) return Results.Json(IrcClients.Where(c => c.Authed).Select(c => new
            {
                nick = c.Nick, channels = c.Channels.ToList(),
                last_ping = c.LastPing is { } p ? Stamp(p) : null, last_pong = c.LastPong is { } q ? Stamp(q) : null,
            }).ToList());
        }).RequireHost("*:8077");
    }

    static async Task IrcSession(TcpClient tcp, X509Certificate2 cert)
    {
        var c = new IrcClient();
        using var ssl = new SslStream(tcp.GetStream(), false);
        try
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = cert }, timeout.Token);
            var reader = new StreamReader(ssl, new UTF8Encoding(false));
            c.Writer = new StreamWriter(ssl, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            lock (Gate) IrcClients.Add(c);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (!await IrcCommand(c, line)) break;
            }
        }
        catch (Exception) { }
        finally
        {
            lock (Gate) IrcClients.Remove(c);
            if (c.Authed) Log($"irc: {c.Nick} disconnected");
            tcp.Dispose();
        }
    }

    // One line from a client; false ends the connection.
    static async Task<bool> IrcCommand(IrcClient c, string line)
    {
        if (line.StartsWith(':')) line = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1) : "";
        int sp = line.IndexOf(' ');
        string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
        string rest = sp < 0 ? "" : line.Substring(sp + 1);
        switch (cmd)
        {
            case "":
                return true;
            case "PASS":
                c.Pass = rest.Trim();
                return true;
            case "NICK":
                c.Nick = rest.Trim().TrimStart(':').ToLowerInvariant();
                return await IrcLogin(c);
            case "CAP":
                // Twitch acknowledges the twitch.tv/tags, twitch.tv/commands and
                // twitch.tv/membership capabilities. This stub answers NAK to every CAP REQ, so no
                // tags or membership lines ever arrive.
                if (rest.StartsWith("REQ", StringComparison.OrdinalIgnoreCase))
                    await IrcSend(c, $":tmi.twitch.tv CAP * NAK {rest.Substring(3).Trim()}");
                return true;
            case "PING":
                await IrcSend(c, "PONG :tmi.twitch.tv");
                return true;
            case "PONG":
                lock (Gate) c.LastPong = DateTime.UtcNow;
                return true;
            case "QUIT":
                return false;
        }
        if (!c.Authed) return true;    // nothing else before login
        switch (cmd)
        {
            case "JOIN":
                foreach (var ch in rest.Trim().TrimStart(':').Split(',').Select(Chan).Where(x => x != ""))
                {
                    lock (Gate) c.Channels.Add(ch);
                    await IrcSend(c, $":{c.Nick}!{c.Nick}@{c.Nick}.tmi.twitch.tv JOIN #{ch}");
                    await IrcSend(c, $":{c.Nick}.tmi.twitch.tv 353 {c.Nick} = #{ch} :{c.Nick}");
                    await IrcSend(c, $":{c.Nick}.tmi.twitch.tv 366 {c.Nick} #{ch} :End of /NAMES list");
                    Log($"irc: {c.Nick} joined #{ch}");
                }
                return true;
            case "PART":
                foreach (var ch in rest.Trim().TrimStart(':').Split(',').Select(Chan).Where(x => x != ""))
                {
                    bool was;
                    lock (Gate) was = c.Channels.Remove(ch);
                    if (was) await IrcSend(c, $":{c.Nick}!{c.Nick}@{c.Nick}.tmi.twitch.tv PART #{ch}");
                }
                return true;
            case "PRIVMSG":
            {
                int colon = rest.IndexOf(" :", StringComparison.Ordinal);
                if (colon < 0) return true;
                string ch = Chan(rest.Substring(0, colon));
                bool joined;
                lock (Gate) joined = c.Channels.Contains(ch);
                if (joined) await Say(ch, c.Nick, rest.Substring(colon + 2), c);
                return true;
            }
            default:
                return true;
        }
    }

    static async Task<bool> IrcLogin(IrcClient c)
    {
        if (c.Authed) return true;
        string token = c.Pass.StartsWith("oauth:", StringComparison.OrdinalIgnoreCase) ? c.Pass.Substring(6) : "";
        var g = FindAccess(token);
        // Twitch lets a token with only chat:read log in and read, and needs chat:edit only for
        // sending. This stub refuses the login unless both scopes are present.
        bool ok = g != null && g.User.Login == c.Nick &&
                  g.Scopes.Contains("chat:read") && g.Scopes.Contains("chat:edit");
        if (!ok)
        {
            Log($"irc: login failed for '{c.Nick}'" + (g == null ? " (unknown token)" : $" (token is {g.User.Login}'s, scopes {string.Join(' ', g.Scopes)})"));
            await IrcSend(c, c.Pass == ""
                ? ":tmi.twitch.tv NOTICE * :Improperly formatted auth"
                : ":tmi.twitch.tv NOTICE * :Login authentication failed");
            return false;
        }
        c.Authed = true;
        foreach (var l in new[]
        {
            $"001 {c.Nick} :Welcome, GLHF!", $"002 {c.Nick} :Your host is tmi.twitch.tv",
            $"003 {c.Nick} :This server is rather new", $"004 {c.Nick} :-", $"375 {c.Nick} :-",
            $"372 {c.Nick} :You are in a maze of twisty passages, all alike.", $"376 {c.Nick} :>",
        })
            await IrcSend(c, ":tmi.twitch.tv " + l);
        Log($"irc: {c.Nick} logged in");
        return true;
    }

    // Logs a line and relays it to the channel's members other than its sender.
    static async Task<int> Say(string channel, string user, string text, IrcClient? from)
    {
        List<IrcClient> targets;
        lock (Gate)
        {
            ChatLog.Add(new ChatLine { Channel = channel, User = user, Text = text });
            targets = IrcClients.Where(x => x != from && x.Authed && x.Channels.Contains(channel)).ToList();
        }
        Log($"chat #{channel} <{user}> {text}");
        foreach (var t in targets)
            await IrcSend(t, $":{user}!{user}@{user}.tmi.twitch.tv PRIVMSG #{channel} :{text}");
        return targets.Count;
    }

    static async Task PingAll()
    {
        List<IrcClient> all;
        lock (Gate) all = IrcClients.Where(c => c.Authed).ToList();
        foreach (var c in all)
        {
            lock (Gate) c.LastPing = DateTime.UtcNow;
            await IrcSend(c, "PING :tmi.twitch.tv");
        }
    }

    static async Task IrcSend(IrcClient c, string line)
    {
        await c.SendLock.WaitAsync();
        try { await c.Writer.WriteLineAsync(line); }
        catch (Exception) { }
        finally { c.SendLock.Release(); }
    }

    // "#Chan " -> "chan"
    static string Chan(string s) => s.Trim().TrimStart('#').ToLowerInvariant();
}
