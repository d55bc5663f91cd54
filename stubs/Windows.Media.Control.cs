// Stand-in for the Windows media session (WinRT Windows.Media.Control, off Windows only): the same
// types and the members the program calls. The "session" is the file media_session.json beside
// the exe, e.g. {"app":"Spotify.exe","title":"…","artist":"…","album":"…","status":"Playing",
// "thumbnail":"cover.png"} (thumbnail: an image file beside it, optional; status: a name of
// GlobalSystemMediaTransportControlsSessionPlaybackStatus). The file is polled: when it appears,
// disappears or its app changes the manager raises SessionsChanged; when it changes otherwise the
// session raises MediaPropertiesChanged and PlaybackInfoChanged, as Windows does.
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class SessionsChangedEventArgs { }
    public sealed class MediaPropertiesChangedEventArgs { }
    public sealed class PlaybackInfoChangedEventArgs { }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static string SessionFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "media_session.json");

        private readonly System.Threading.Timer _poll;
        private readonly object _lock = new();
        private string? _lastText;
        private GlobalSystemMediaTransportControlsSession? _session;

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs>? SessionsChanged;

        private GlobalSystemMediaTransportControlsSessionManager()
        {
            Poll(raise: false);
            _poll = new System.Threading.Timer(_ => Poll(raise: true), null, 250, 250);
        }

        /// <summary>
        /// Windows returns an IAsyncOperation here; this stub returns an already completed Task.
        /// </summary>
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession()
        {
            lock (_lock) return _session;
        }

        private void Poll(bool raise)
        {
            string? text;
            try { text = File.Exists(SessionFile) ? File.ReadAllText(SessionFile) : null; }
            catch (IOException) { return; } // being written; read it on the next tick

            bool sessionsChanged = false;
            GlobalSystemMediaTransportControlsSession? changed = null;
            lock (_lock)
            {
                if (text == _lastText) return;
                SessionState? state = null;
                if (text != null)
                {
                    try { state = SessionState.Parse(text); }
                    catch (JsonException) { return; } // half-written; read it on the next tick
                }
                _lastText = text;

                if (state == null)
                {
                    sessionsChanged = _session != null;
                    _session = null;
                }
                else if (_session == null || _session.SourceAppUserModelId != state.App)
                {
                    _session = new GlobalSystemMediaTransportControlsSession(state);
                    sessionsChanged = true;
                }
                else
                {
                    _session.State = state;
                    changed = _session;
                }
            }

            if (!raise) return;
            if (sessionsChanged) SessionsChanged?.Invoke(this, new SessionsChangedEventArgs());
            changed?.RaiseChanged();
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        internal volatile SessionState State;

        internal GlobalSystemMediaTransportControlsSession(SessionState state)
        {
            State = state;
            SourceAppUserModelId = state.App;
        }

        public string SourceAppUserModelId { get; }

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(State));

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
            new GlobalSystemMediaTransportControlsSessionPlaybackInfo(State.Status);

        internal void RaiseChanged()
        {
            MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
            PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties(SessionState state)
        {
            Title = state.Title;
            Artist = state.Artist;
            AlbumTitle = state.Album;
            Thumbnail = state.ThumbnailPath == null ? null : new FileStreamReference(state.ThumbnailPath);
        }

        public string Title { get; }
        public string Artist { get; }
        public string AlbumTitle { get; }
        public IRandomAccessStreamReference? Thumbnail { get; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
        {
            PlaybackStatus = status;
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
    }

    /// <summary>One reading of media_session.json.</summary>
    internal sealed class SessionState
    {
        public string App = "", Title = "", Artist = "", Album = "";
        public string? ThumbnailPath;
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus Status;

        public static SessionState Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string Get(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var state = new SessionState { App = Get("app"), Title = Get("title"), Artist = Get("artist"), Album = Get("album") };
            Enum.TryParse(Get("status"), true, out state.Status);
            string thumb = Get("thumbnail");
            if (thumb.Length > 0)
                state.ThumbnailPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, thumb);
            return state;
        }
    }

    internal sealed class FileStreamReference : IRandomAccessStreamReference
    {
        private readonly string _path;
        public FileStreamReference(string path) { _path = path; }

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(new MemoryRandomAccessStream(File.ReadAllBytes(_path)));
    }

    internal sealed class MemoryRandomAccessStream : MemoryStream, IRandomAccessStreamWithContentType
    {
        public MemoryRandomAccessStream(byte[] bytes) : base(bytes, false) { }
        public ulong Size => (ulong)Length;
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly MemoryStream _buffer = new();

        /// <summary>
        /// Windows' DataReader takes an IInputStream. This stub accepts only this interface and
        /// casts it to a .NET Stream.
        /// </summary>
        public DataReader(IRandomAccessStreamWithContentType stream)
        {
            _stream = (Stream)stream;
        }

        public async Task<uint> LoadAsync(uint count)
        {
            var chunk = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await _stream.ReadAsync(chunk, read, (int)count - read).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
            }
            long position = _buffer.Position;
            _buffer.Seek(0, SeekOrigin.End);
            _buffer.Write(chunk, 0, read);
            _buffer.Position = position;
            return (uint)read;
        }

        public void ReadBytes(byte[] value) => _buffer.Read(value, 0, value.Length);

        /// <summary>
        /// Only the buffered copy is disposed here. Windows' DataReader also closes the stream it
        /// reads from unless DetachStream was called first.
        /// </summary>
        public void Dispose() => _buffer.Dispose();
    }
}
