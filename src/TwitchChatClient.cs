/*
 * Keeps a chat session with Twitch IRC over TLS, logging in with PASS, NICK and JOIN and counting
 * an attempt as successful only once the server sends its 001 welcome. ConnectAsync tears down any
 * earlier session and makes one attempt through ConnectOnceAsync, which starts a background read
 * loop that answers PING, raises OnMessage for PRIVMSG lines and settles the login result. When
 * the read loop of a session that had reached the welcome ends, it starts a supervisor that
 * retries with growing delays. A generation counter keeps stale attempts and loops from tearing
 * down a newer session, a lock guards the shared transport fields, and a semaphore lets only one
 * line be written at a time.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    /// <summary>
    /// Twitch IRC client over SSL (irc.chat.twitch.tv:6697).
    /// Uses NICK + PASS oauth:TOKEN authentication, handles PING/PONG,
    /// and provides SendMessageAsync + OnMessage event.
    /// </summary>
    internal sealed class TwitchChatClient : IDisposable
    {
        private const string Host = "irc.chat.twitch.tv";
        private const int Port = 6697; // SSL port
        /// <summary>
        /// SendMessageAsync cuts longer text to 479 characters plus an ellipsis, so a sent message
        /// is at most 480 characters.
        /// </summary>
        private const int MaxMessageLength = 480;
        private const int MaxReconnectAttempts = 30;
        /// <summary>
        /// Applied twice per attempt: once to the TCP connect and TLS handshake, and again to the
        /// wait for the welcome, so one attempt can take roughly twice this long.
        /// </summary>
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromSeconds(15);

        private TcpClient? _tcp;
        private SslStream? _ssl;
        private StreamReader? _reader;
        private StreamWriter? _writer;
        /// <summary>
        /// Keeps the read loop's PONG replies and callers' messages from interleaving on the
        /// writer; it is disposed in Dispose, which SendRawAsync tolerates.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Held only while the four transport references are swapped, never during I/O.
        /// </summary>
        private readonly object _sync = new();

        private CancellationTokenSource? _lifeCts;   // cancels the chat entirely
        private volatile bool _isConnected;
        /// <summary>
        /// Starts true so no reconnect can happen before the first ConnectAsync.
        /// </summary>
        private volatile bool _userDisconnect = true;
        /// <summary>
        /// Disconnect also bumps it; each attempt and read loop captures its value and does cleanup
        /// only while it still matches, so an old loop ending late cannot close a newer transport.
        /// </summary>
        private int _generation;                      // bumps on every (re)connect attempt
        private int _reconnectAttempt;

        private string _channel = "";
        private string _botName = "";
        private string _oauthToken = "";

        public event Action<string, string>? OnMessage; // username, message
        public event Action<bool>? OnConnectionChanged; // true = connected

        public bool IsConnected => _isConnected;

        public string Channel => _channel;
        public string BotName => _botName;

        public async Task<bool> ConnectAsync(string botName, string oauthToken, string channel)
        {
            // For example " #MyChan " becomes "mychan".
            _botName = (botName ?? "").Trim().ToLowerInvariant();
            _channel = (channel ?? "").Trim().ToLowerInvariant().TrimStart('#');
            // "abc" becomes "oauth:abc" and "OAuth:abc" is kept as given; a null token becomes
            // just "oauth:".
            _oauthToken = (oauthToken ?? "").StartsWith("oauth:", StringComparison.OrdinalIgnoreCase)
                ? oauthToken!
                : "oauth:" + oauthToken;

            // A token of 6 characters or fewer is only the prefix, such as the "oauth:" produced
            // from empty or null input.
            if (_botName.Length == 0 || _channel.Length == 0 || _oauthToken.Length <= 6)
            {
                SetConnected(false);
                return false;
            }

            // Tear down any previous session, then start a fresh supervised one.
            _userDisconnect = true;
            // Bumping the generation and setting _userDisconnect first stop the old read loop's
            // cleanup from closing the new transport or starting a reconnect.
            Interlocked.Increment(ref _generation);
            CancelLifeToken();
            CloseTransport();

            _userDisconnect = false;
            _reconnectAttempt = 0;
            _lifeCts = new CancellationTokenSource();
            // Only this single attempt is made; a failed first connect is not retried, because the
            // supervisor starts only after a session that had been connected drops.
            return await ConnectOnceAsync(_lifeCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// One full connect + login attempt. Returns true ONLY on Twitch's
        /// "001 welcome" (real authenticated connection). A failed login resolves
        /// the returned task to false immediately instead of hanging.
        /// </summary>
        private async Task<bool> ConnectOnceAsync(CancellationToken lifeToken)
        {
            var gen = Interlocked.Increment(ref _generation);
            TcpClient? tcp = null;
            SslStream? ssl = null;
            StreamReader? reader = null;
            StreamWriter? writer = null;
            // Continuations run asynchronously, so completing this from the read loop does not run
            // the waiting code inline on the read loop's thread.
            var finish = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CancellationTokenSource? attemptCts = null;
            try
            {
                // Ends when either the whole session is cancelled or LoginTimeout passes, and
                // guards only the TCP connect and the TLS handshake.
                attemptCts = CancellationTokenSource.CreateLinkedTokenSource(lifeToken);
                attemptCts.CancelAfter(LoginTimeout);

                tcp = new TcpClient { NoDelay = true };
                await tcp.ConnectAsync(Host, Port, attemptCts.Token).ConfigureAwait(false);

                ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsClientAsync(Host).WaitAsync(attemptCts.Token)
                         .ConfigureAwait(false);

                reader = new StreamReader(ssl, Encoding.UTF8);
                // No byte order mark, so the first line sent is not prefixed with one; AutoFlush
                // sends each line at once and CRLF ends each IRC line.
                writer = new StreamWriter(ssl, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };

                // The writer must be published before the commands below, because SendRawAsync
                // silently drops lines while _writer is null.
                lock (_sync)
                {
                    _tcp = tcp;
                    _ssl = ssl;
                    _reader = reader;
                    _writer = writer;
                }

                // The loop gets the session token rather than the attempt token, so it keeps
                // running after login; it is what completes finish.
                _ = Task.Run(() => ReadLoopAsync(reader, gen, lifeToken, finish));

                await SendRawAsync($"PASS {_oauthToken}").ConfigureAwait(false);
                await SendRawAsync($"NICK {_botName}").ConfigureAwait(false);
                await SendRawAsync($"JOIN #{_channel}").ConfigureAwait(false);

                // Decide real success/failure by the server's own verdict, not by
                // whether the socket opened.
                var done = await Task.WhenAny(finish.Task, Task.Delay(LoginTimeout, lifeToken)).ConfigureAwait(false);
                // Fails when the delay won (timeout or session cancelled) or the loop settled
                // finish with false from a login notice or a closed stream.
                if (done != finish.Task || finish.Task.Status != TaskStatus.RanToCompletion || !finish.Task.Result)
                {
                    if (gen == _generation)
                    {
                        CloseTransport();
                        SetConnected(false);
                    }
                    return false;
                }

                _reconnectAttempt = 0;
                SetConnected(true);
                return true;
            }
            catch (Exception)
            {
                // Disposes objects that may not have been published yet, such as after a failed
                // handshake, where CloseTransport would find nothing.
                try { writer?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }
                try { ssl?.Dispose(); } catch { }
                try { tcp?.Dispose(); } catch { }
                if (gen == _generation)
                {
                    CloseTransport();
                    SetConnected(false);
                }
                return false;
            }
            finally
            {
                attemptCts?.Dispose();
            }
        }

        private async Task ReadLoopAsync(StreamReader reader, int gen, CancellationToken lifeToken, TaskCompletionSource<bool> login)
        {
            try
            {
                while (!lifeToken.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    // Null means the server closed the stream.
                    if (line == null) break;

                    if (line.StartsWith("PING", StringComparison.OrdinalIgnoreCase))
                    {
                        await SendRawAsync("PONG :tmi.twitch.tv").ConfigureAwait(false);
                        continue;
                    }

                    // 001 = welcome, the real authenticated-connection signal.
                    if (line.IndexOf(" 001 ", StringComparison.Ordinal) > 0)
                    {
                        login.TrySetResult(true);
                        continue;
                    }

                    // Login failure NOTICE: ":prefix NOTICE * :Login authentication failed"
                    if (line.IndexOf("Login authentication failed", StringComparison.OrdinalIgnoreCase) >= 0
                        || line.IndexOf("Login unsuccessful", StringComparison.OrdinalIgnoreCase) >= 0
                        || line.IndexOf("Improperly formatted auth", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        login.TrySetResult(false);
                        return; // bad credentials will never authenticate, no point reconnecting
                    }

                    // PRIVMSG format: :username!username@username.tmi.twitch.tv PRIVMSG #channel :message
                    if (line.IndexOf("PRIVMSG", StringComparison.Ordinal) > 0)
                    {
                        var username = "";
                        var excl = line.IndexOf('!');
                        if (line.StartsWith(":", StringComparison.Ordinal) && excl > 1)
                            username = line.Substring(1, excl - 1);

                        // Only the first " :" starts the text, so a message that itself contains "
                        // :" arrives whole.
                        var msgStart = line.IndexOf(" :", StringComparison.Ordinal);
                        if (msgStart > 0)
                        {
                            var msg = line.Substring(msgStart + 2);
                            // A throwing subscriber is ignored so it cannot end the read loop.
                            try { OnMessage?.Invoke(username, msg); } catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // read loop ended (network drop, disconnect) - fall through to reconnect
            }
            finally
            {
                // Settles a still-pending login as false when the stream ends before the welcome;
                // it does nothing if already settled.
                login.TrySetResult(false);
                if (gen == _generation)
                {
                    // Read before SetConnected clears it; only a session that had reached the
                    // welcome is reconnected.
                    var wasConnected = _isConnected;
                    // The dead transport is released before a reconnect replaces it.
                    CloseTransport();
                    SetConnected(false);
                    if (wasConnected && !lifeToken.IsCancellationRequested && !_userDisconnect)
                        StartSupervisor(lifeToken);
                }
            }
        }

        /// <summary>
        /// Background reconnect loop with exponential backoff: 2s, 4s, 8s ... up to
        /// 60s, and gives up after MaxReconnectAttempts.
        /// </summary>
        private void StartSupervisor(CancellationToken lifeToken)
        {
            _ = Task.Run(async () =>
            {
                // Delays run 2, 4, 8, 16, 32 seconds, then 64 is capped to 60.
                var delayMs = 2000;
                while (!lifeToken.IsCancellationRequested && !_isConnected && !_userDisconnect)
                {
                    try { await Task.Delay(delayMs, lifeToken).ConfigureAwait(false); }
                    catch { return; }

                    // Rechecked after the wait because Disconnect, ConnectAsync or another attempt
                    // may have run meanwhile.
                    if (lifeToken.IsCancellationRequested || _isConnected || _userDisconnect)
                        return;

                    var attempt = Interlocked.Increment(ref _reconnectAttempt);
                    if (await ConnectOnceAsync(lifeToken).ConfigureAwait(false))
                        return; // ConnectOnceAsync already marked us connected

                    // The counter is shared with ConnectOnceAsync, which resets it to 0 on
                    // success.
                    if (attempt >= MaxReconnectAttempts)
                        return;
                    delayMs = Math.Min(delayMs * 2, 60_000);
                }
            });
        }

        public Task SendMessageAsync(string message)
        {
            // Messages are dropped, not queued, while disconnected.
            if (string.IsNullOrEmpty(message) || !_isConnected || _channel.Length == 0)
                return Task.CompletedTask;

            if (message.Length > MaxMessageLength)
                message = message.Substring(0, MaxMessageLength - 1) + "…";

            return SendRawAsync($"PRIVMSG #{_channel} :{message}");
        }

        private async Task SendRawAsync(string line)
        {
            StreamWriter? writer;
            // The writer is read under the lock but used outside it; if CloseTransport disposes it
            // meanwhile, the write throws and is ignored.
            lock (_sync) writer = _writer;
            if (writer == null) return;

            try { await _sendLock.WaitAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            try
            {
                await writer.WriteLineAsync(line).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // socket dying - the read loop / supervisor will handle reconnect
            }
            finally
            {
                // Release is guarded because Dispose may already have disposed the semaphore.
                try { _sendLock.Release(); } catch { }
            }
        }

        private void SetConnected(bool connected)
        {
            // OnConnectionChanged fires only on a real change, not on repeated calls with the same
            // value.
            if (_isConnected == connected) return;
            _isConnected = connected;
            try { OnConnectionChanged?.Invoke(connected); } catch (Exception) { }
        }

        private void CancelLifeToken()
        {
            // Loops and the supervisor already hold this token, so cancelling it stops them even
            // after the source is disposed.
            try { _lifeCts?.Cancel(); } catch { }
            try { _lifeCts?.Dispose(); } catch { }
            _lifeCts = null;
        }

        private void CloseTransport()
        {
            StreamWriter? w;
            StreamReader? r;
            SslStream? s;
            TcpClient? t;
            lock (_sync)
            {
                // References are taken and cleared under the lock, so only one caller gets each
                // object to dispose, and disposal happens outside the lock.
                w = _writer; r = _reader; s = _ssl; t = _tcp;
                _writer = null; _reader = null; _ssl = null; _tcp = null;
            }
            try { w?.Dispose(); } catch { }
            try { r?.Dispose(); } catch { }
            try { s?.Dispose(); } catch { }
            try { t?.Dispose(); } catch { }
        }

        public void Disconnect()
        {
            _userDisconnect = true;
            // Same teardown order as ConnectAsync, plus raising the disconnected event.
            Interlocked.Increment(ref _generation);
            CancelLifeToken();
            CloseTransport();
            SetConnected(false);
        }

        public void Dispose()
        {
            Disconnect();
            // Disconnect runs first so no read loop or supervisor still relies on the semaphore;
            // later sends return early because the writer is null.
            _sendLock.Dispose();
        }
    }
}
