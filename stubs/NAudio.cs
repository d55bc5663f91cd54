// Stand-ins for NAudio's Windows-only parts (NAudio.WinMM / NAudio.Wasapi call Windows DLLs; off
// Windows the program takes NAudio.Core only):
// - MediaFoundationReader reads WAV (the YouTube replacement in stubs/Server serves its audio as
//   WAV under the "mp4" audio format) through NAudio.Core's WaveFileReader.
// - WaveOutEvent is a silent output device: it consumes the provider at real-time pace on its own
//   thread and raises PlaybackStopped, posted to the SynchronizationContext captured at
//   construction like NAudio's, once per playback: at the end of the stream or after Stop.
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        private readonly WaveFileReader _reader;

        public MediaFoundationReader(string file)
        {
            _reader = new WaveFileReader(file);
        }

        public override WaveFormat WaveFormat => _reader.WaveFormat;
        public override long Length => _reader.Length;
        public override long Position { get => _reader.Position; set => _reader.Position = value; }
        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _reader.Dispose();
            base.Dispose(disposing);
        }
    }

    public class WaveOutEvent : IDisposable
    {
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
        private readonly AutoResetEvent _wake = new(false);
        private readonly Stopwatch _clock = new();
        private IWaveProvider? _provider;
        private Thread? _thread;
        private int _stoppedRaised;

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
        public float Volume { get; set; } = 1.0f;

        public void Init(IWaveProvider waveProvider)
        {
            _provider = waveProvider;
        }

        public void Play()
        {
            if (_provider == null) throw new InvalidOperationException("Must call Init first");
            if (PlaybackState == PlaybackState.Playing) return;
            PlaybackState = PlaybackState.Playing;
            _clock.Start();
            if (_thread == null)
            {
                _stoppedRaised = 0;
                _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent" };
                _thread.Start();
            }
            _wake.Set();
        }

        public void Pause()
        {
            if (PlaybackState != PlaybackState.Playing) return;
            PlaybackState = PlaybackState.Paused;
            _clock.Stop();
            _wake.Set();
        }

        public void Stop()
        {
            if (PlaybackState == PlaybackState.Stopped) return;
            PlaybackState = PlaybackState.Stopped;
            _clock.Stop();
            _wake.Set();
            RaisePlaybackStopped();
        }

        private void PlaybackThread()
        {
            var provider = _provider!;
            int chunk = Math.Max(provider.WaveFormat.BlockAlign, provider.WaveFormat.AverageBytesPerSecond / 20);
            chunk -= chunk % provider.WaveFormat.BlockAlign;
            var buffer = new byte[chunk];
            long consumed = 0;
            bool ended = false;
            while (PlaybackState != PlaybackState.Stopped)
            {
                if (PlaybackState == PlaybackState.Paused) { _wake.WaitOne(); continue; }
                // Keep the consumed audio no further ahead of the clock than one chunk; at the end
                // of the stream this waits until the last chunk has "played".
                double aheadMs = consumed * 1000.0 / provider.WaveFormat.AverageBytesPerSecond - _clock.Elapsed.TotalMilliseconds;
                if (aheadMs > 0) { _wake.WaitOne(TimeSpan.FromMilliseconds(aheadMs)); continue; }
                if (ended) break;
                int read;
                try { read = provider.Read(buffer, 0, buffer.Length); }
                catch (Exception) { read = 0; }
                ended = read == 0;
                consumed += read;
            }
            _thread = null;
            if (!ended) return; // Stop() raised it
            PlaybackState = PlaybackState.Stopped;
            _clock.Stop();
            RaisePlaybackStopped();
        }

        private void RaisePlaybackStopped()
        {
            if (Interlocked.Exchange(ref _stoppedRaised, 1) == 1) return;
            var handler = PlaybackStopped;
            if (handler == null) return;
            if (_context == null) handler(this, new StoppedEventArgs());
            else _context.Post(_ => handler(this, new StoppedEventArgs()), null);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
