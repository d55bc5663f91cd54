// Stand-in for Windows' HTTP.SYS listener behind System.Net.HttpListener (off Windows only).
// Mono's HttpListener never reports a WebSocket request and throws NotImplementedException from
// AcceptWebSocketAsync, so the widget feed could not run on it. This one, in the program's own
// namespace, serves the members the program calls on a TcpListener: one request per connection,
// WebSocket upgrade through WebSocketProtocol.CreateFromStream, start errors as
// HttpListenerException with the Win32 codes HTTP.SYS gives (5 access denied, 32 port in use).
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    internal sealed class HttpListener : IDisposable
    {
        private readonly List<TcpListener> _sockets = new();
        private readonly ConcurrentQueue<HttpListenerContext> _ready = new();
        private readonly SemaphoreSlim _readyCount = new(0);
        private CancellationTokenSource _stop = new();

        public List<string> Prefixes { get; } = new();
        public bool IsListening { get; private set; }

        public void Start()
        {
            try
            {
                foreach (var prefix in Prefixes)
                {
                    var uri = new Uri(prefix);
                    // Only localhost or an IP literal works as host: a wildcard host such as + or
                    // * fails here, though System.Net.HttpListener accepts it. The prefix path is
                    // ignored, so every path on the port is served.
                    var addresses = uri.Host == "localhost"
                        ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }
                        : new[] { IPAddress.Parse(uri.Host) };
                    foreach (var address in addresses)
                    {
                        var socket = new TcpListener(address, uri.Port);
                        try { socket.Start(); }
                        catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback)) { continue; }
                        _sockets.Add(socket);
                    }
                }
            }
            catch (SocketException ex)
            {
                StopSockets();
                int code = ex.SocketErrorCode == SocketError.AccessDenied ? 5 : 32;
                throw new HttpListenerException(code, ex.Message);
            }
            _stop = new CancellationTokenSource();
            IsListening = true;
            foreach (var socket in _sockets)
                _ = AcceptLoopAsync(socket, _stop.Token);
        }

        public async Task<HttpListenerContext> GetContextAsync()
        {
            if (!IsListening) throw new HttpListenerException(995, "The listener is not listening.");
            try { await _readyCount.WaitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw new HttpListenerException(995, "The I/O operation has been aborted."); }
            _ready.TryDequeue(out var context);
            return context!;
        }

        public void Stop()
        {
            IsListening = false;
            try { _stop.Cancel(); } catch (ObjectDisposedException) { }
            StopSockets();
        }

        public void Close() => Stop();

        public void Dispose() => Stop();

        private void StopSockets()
        {
            foreach (var socket in _sockets)
                try { socket.Stop(); } catch { }
            _sockets.Clear();
        }

        private async Task AcceptLoopAsync(TcpListener socket, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await socket.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; } // stopped
                _ = Task.Run(async () =>
                {
                    var context = await HttpListenerContext.ReadAsync(client).ConfigureAwait(false);
                    if (context == null || token.IsCancellationRequested) { client.Dispose(); return; }
                    _ready.Enqueue(context);
                    _readyCount.Release();
                });
            }
        }
    }

    internal sealed class HttpListenerContext
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;

        private HttpListenerContext(TcpClient client, Stream stream, HttpListenerRequest request)
        {
            _client = client;
            _stream = stream;
            Request = request;
            Response = new HttpListenerResponse(client, stream);
        }

        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }

        /// <summary>Reads the request line and headers; null when the peer sends no valid request.</summary>
        internal static async Task<HttpListenerContext?> ReadAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                // Byte by byte, so nothing after the blank line (WebSocket frames) is consumed.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    // A malformed request head, or one over 16384 bytes, closes the connection
                    // with no answer, where HTTP.SYS answers 400 Bad Request.
                    if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0 || head.Length > 16384) return null;
                    head.Append((char)one[0]);
                }
                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var requestLine = lines[0].Split(' ');
                var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                return new HttpListenerContext(client, stream, new HttpListenerRequest(requestLine[0], requestLine[1], headers));
            }
            catch { return null; }
        }

        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string? subProtocol)
        {
            if (!Request.IsWebSocketRequest) throw new WebSocketException("Not a WebSocket request.");
            using var sha1 = SHA1.Create();
            string accept = Convert.ToBase64String(sha1.ComputeHash(
                Encoding.ASCII.GetBytes(Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            // HttpListener throws a WebSocketException where the client did not offer the
            // subprotocol or sent a missing key or wrong version. This stub sends the subprotocol
            // regardless and checks neither Sec-WebSocket-Version nor the key.
            var reply = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                        $"Sec-WebSocket-Accept: {accept}\r\n" +
                        (subProtocol != null ? $"Sec-WebSocket-Protocol: {subProtocol}\r\n" : "") + "\r\n";
            var bytes = Encoding.ASCII.GetBytes(reply);
            await _stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            var socket = WebSocketProtocol.CreateFromStream(_stream, true, subProtocol, TimeSpan.FromSeconds(30));
            return new HttpListenerWebSocketContext(socket);
        }
    }

    internal sealed class HttpListenerWebSocketContext
    {
        public HttpListenerWebSocketContext(WebSocket webSocket) { WebSocket = webSocket; }
        public WebSocket WebSocket { get; }
    }

    internal sealed class HttpListenerRequest
    {
        public HttpListenerRequest(string method, string target, NameValueCollection headers)
        {
            HttpMethod = method;
            Headers = headers;
            int q = target.IndexOf('?');
            RawUrl = target;
            QueryString = new NameValueCollection();
            if (q < 0) return;
            foreach (var pair in target.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                QueryString.Add(Decode(kv[0]), kv.Length > 1 ? Decode(kv[1]) : "");
            }
        }

        public string HttpMethod { get; }
        public string RawUrl { get; }
        public NameValueCollection Headers { get; }
        public NameValueCollection QueryString { get; }

        public bool IsWebSocketRequest =>
            HttpMethod == "GET" &&
            string.Equals(Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase) &&
            (Headers["Connection"] ?? "").IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal sealed class HttpListenerResponse
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private bool _closed;

        public HttpListenerResponse(TcpClient client, Stream stream)
        {
            _client = client;
            _stream = stream;
        }

        public int StatusCode { get; set; } = 200;
        public long ContentLength64 { get; set; }
        /// <summary>
        /// The body is buffered until Close and ContentLength64 is ignored, while
        /// System.Net.HttpListenerResponse writes to the connection as the body is written.
        /// </summary>
        public MemoryStream OutputStream { get; } = new();

        /// <summary>Sends the status, headers and buffered body, then closes the connection.</summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            try
            {
                var body = OutputStream.ToArray();
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {StatusCode} {(HttpStatusCode)StatusCode}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                _stream.Write(head, 0, head.Length);
                _stream.Write(body, 0, body.Length);
                _stream.Flush();
            }
            catch { }
            finally { _client.Dispose(); }
        }
    }
}
