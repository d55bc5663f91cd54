using System.ComponentModel;
using NAudio.Wave;

namespace MusicNowPlaying
{
    /// <summary>
    /// Audio player window for viewer requests. Requests in _queue play first. When the queue is
    /// empty and background music is enabled, tracks come from the playlist instead, and a new
    /// request cuts the background track. All queue and playback state is touched on the UI thread.
    /// </summary>
    internal class YoutubePlayerForm : Form
    {
        private readonly Label _nowPlayingLabel;
        private readonly Label _queueLabel;
        private readonly Button _skipButton;
        private readonly Button _playPauseButton;
        private readonly Button _playNowButton;
        private readonly TrackBar _volumeSlider;

        // Fallback UI
        private readonly GroupBox _fallbackGroup;
        private readonly TextBox _playlistBox;
        private readonly CheckBox _fallbackEnabledCheck;
        private readonly Label _fallbackStatusLabel;

        public bool BackgroundMusicEnabled => _fallbackEnabledCheck.Checked;
        public string BackgroundMusicPlaylist => _playlistBox.Text.Trim();

        private readonly List<QueueItem> _queue = new();
        private readonly List<(string VideoId, string Title, string Artist)> _fallbackIds = new();
        private int _fallbackIndex = 0;

        private QueueItem? _current;
        private WaveOutEvent? _waveOut;
        private MediaFoundationReader? _reader;
        private bool _isPaused;
        private float _volume = 1.0f;
        private bool _isAdvancing;
        private bool _suppressAutoAdvance;
        private bool _currentIsFallback;
        private bool _isShuttingDown;
        private readonly System.Windows.Forms.Timer _autoShowTimer;

        public volatile bool ShowRequested;

        /// <summary>
        /// Keeps the designer from serializing delegate properties.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<string, Task<List<(string VideoId, string Title, string Artist)>>>? ResolvePlaylist { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<string, Task<(string? FilePath, string Title, string Artist, string? AlbumArt)?>>? ResolvePlayNowFromPlaylist { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<string, Task<(string? FilePath, string Title, string Artist, string? AlbumArt)?>>? ResolvePlayNowFromSearch { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<string, Task<(string? FilePath, string Title, string Artist, string? AlbumArt)>>? PrepareVideo { get; set; }
        public event Action<string, string, string?>? OnTrackStarted;
        public event Action? OnQueueEmpty;
        public event Action? OnFallbackConfigChanged;
        public event Action<bool>? OnPlaybackStateChanged;

        public YoutubePlayerForm()
        {
            Text = "Pulse Tunes — YouTube Audio Player";
            Width = 520;
            Height = 520;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 18, 24);
            ForeColor = Color.White;
            ShowInTaskbar = false;
            MaximizeBox = false;

            // ShowRequested may be set from any thread. Polling it every 100 ms on the UI thread
            // shows the window without invoking across threads.
            _autoShowTimer = new System.Windows.Forms.Timer { Interval = 100 };
            _autoShowTimer.Tick += (s, e) =>
            {
                if (ShowRequested)
                {
                    ShowRequested = false;
                    SetVisible(true);
                }
            };
            _autoShowTimer.Start();

            FormClosing += (s, e) =>
            {
                // A user close only hides the window so playback keeps running. Other close
                // reasons, or a close after Shutdown, proceed.
                if (!_isShuttingDown && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                    ShowInTaskbar = false;
                }
            };

            _nowPlayingLabel = new Label { Text = "Nothing playing", Location = new Point(15, 12), Size = new Size(480, 40), Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.White };
            _queueLabel = new Label { Text = "Queue: empty", Location = new Point(15, 55), Size = new Size(480, 20), Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(180, 180, 180) };

            _playPauseButton = new Button { Text = "⏸ Pause", Location = new Point(15, 90), Width = 100, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 40, 50), ForeColor = Color.White, Cursor = Cursors.Hand };
            _playPauseButton.FlatAppearance.BorderSize = 0;
            _playPauseButton.Click += (s, e) => TogglePlayPause();

            _skipButton = new Button { Text = "⏭ Skip", Location = new Point(125, 90), Width = 100, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 40, 50), ForeColor = Color.White, Cursor = Cursors.Hand };
            _skipButton.FlatAppearance.BorderSize = 0;
            // Suppressing the stopped event keeps the deliberate stop from also triggering the
            // PlaybackStopped advance, which would skip two tracks.
            _skipButton.Click += (s, e) => _ = PlayNextAsync(suppressStoppedEvent: true);

            _volumeSlider = new TrackBar { Location = new Point(240, 90), Width = 250, Height = 36, Minimum = 0, Maximum = 100, Value = (int)(_volume * 100), TickFrequency = 10, SmallChange = 5, LargeChange = 10, BackColor = Color.FromArgb(18, 18, 24), ForeColor = Color.White };
            // Slider 0–100 maps to output volume 0.0–1.0; for example, 35 gives 0.35. The value is
            // kept in _volume so the next track starts at it.
            _volumeSlider.Scroll += (s, e) => { _volume = _volumeSlider.Value / 100f; if (_waveOut != null) { try { _waveOut.Volume = _volume; } catch { } } };

            _fallbackGroup = new GroupBox { Text = "Background Music", Location = new Point(15, 140), Size = new Size(475, 310), ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            var fallbackInfo = new Label { Text = "When the queue is empty, play a YouTube playlist.", Location = new Point(12, 22), Size = new Size(450, 18), Font = new Font("Segoe UI", 8.5f, FontStyle.Regular), ForeColor = Color.FromArgb(160, 160, 160) };

            _playlistBox = new TextBox { Location = new Point(12, 46), Width = 340, Height = 28, BackColor = Color.FromArgb(30, 30, 40), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f) };
#if NETCOREAPP
            _playlistBox.PlaceholderText = "https://www.youtube.com/playlist?list=...";
#endif
            // The cached ids belong to the old URL, so they are dropped. The next fallback
            // resolves the new one.
            _playlistBox.TextChanged += (s, e) => { _fallbackIds.Clear(); _fallbackIndex = 0; UpdateFallbackStatus(refreshing: false); OnFallbackConfigChanged?.Invoke(); };

            _playNowButton = new Button { Text = "▶ Play Now", Location = new Point(360, 45), Width = 100, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(255, 42, 77), ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            _playNowButton.FlatAppearance.BorderSize = 0;
            _playNowButton.Click += async (s, e) => await PlayNowAsync();

            _fallbackEnabledCheck = new CheckBox { Text = "Enable: resume playlist when the queue finishes", Location = new Point(12, 84), Size = new Size(450, 22), Font = new Font("Segoe UI", 9f), ForeColor = Color.White };
            _fallbackEnabledCheck.CheckedChanged += (s, e) => { UpdateFallbackStatus(refreshing: false); OnFallbackConfigChanged?.Invoke(); };

            _fallbackStatusLabel = new Label { Text = "Status: disabled", Location = new Point(12, 116), Size = new Size(450, 20), Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(160, 160, 160) };
            var noteLabel = new Label { Text = "Viewer requests always play first — the current background track is cut if a request comes in.\n\"Play Now\" queues the first track of the playlist at the front.\n\n⚠ Note: Playlist loading and track skipping may take 1–10 seconds. YouTube audio is extracted on the fly, and large playlists take extra time to resolve.", Location = new Point(12, 148), Size = new Size(450, 140), Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(120, 120, 120), AutoSize = false };

            _fallbackGroup.Controls.Add(fallbackInfo);
            _fallbackGroup.Controls.Add(_playlistBox);
            _fallbackGroup.Controls.Add(_playNowButton);
            _fallbackGroup.Controls.Add(_fallbackEnabledCheck);
            _fallbackGroup.Controls.Add(_fallbackStatusLabel);
            _fallbackGroup.Controls.Add(noteLabel);

            Controls.Add(_nowPlayingLabel); Controls.Add(_queueLabel); Controls.Add(_playPauseButton); Controls.Add(_skipButton); Controls.Add(_volumeSlider); Controls.Add(_fallbackGroup);
        }

        public void Enqueue(string filePath, string title, string artist, string? albumArtBase64 = null)
        {
            // A disposed form will never play this file, so it is deleted here. Once handed to
            // Enqueue, the file belongs to the form.
            if (IsDisposed || Disposing) { try { if (File.Exists(filePath)) File.Delete(filePath); } catch { } return; }

            // Callers may be on any thread, so the call is re-posted to the UI thread. Without a
            // handle the request is dropped.
            if (InvokeRequired) { if (!IsHandleCreated) return; try { BeginInvoke(new Action(() => Enqueue(filePath, title, artist, albumArtBase64))); } catch (InvalidOperationException) { } return; }
            _queue.Add(new QueueItem { FilePath = filePath, Title = title, Artist = artist, AlbumArtBase64 = albumArtBase64 });
            UpdateQueueLabel();
            // A request preempts a background track at once. Otherwise it only starts playback
            // when nothing is playing and no advance is running.
            if (_currentIsFallback && _current != null) { _ = PreemptAndPlayNextAsync(); return; }
            if (_current == null && !_isAdvancing) _ = PlayNextAsync();
        }

        public void RestoreFallbackConfig(string? playlistUrl, bool enabled)
        {
            _playlistBox.TextChanged -= HandleSilent;
            _fallbackEnabledCheck.CheckedChanged -= HandleSilent;
            _playlistBox.Text = playlistUrl ?? "";
            _fallbackEnabledCheck.Checked = enabled;
            _playlistBox.TextChanged += HandleSilent;
            _fallbackEnabledCheck.CheckedChanged += HandleSilent;
            UpdateFallbackStatus(refreshing: false);
        }

        private void HandleSilent(object? sender, EventArgs e) { }

        public void Shutdown()
        {
            if (InvokeRequired) { if (!IsHandleCreated || IsDisposed) return; try { BeginInvoke(new Action(Shutdown)); } catch (InvalidOperationException) { } return; }
            // Setting this first lets the window really close and stops further auto-advance.
            _isShuttingDown = true;
            try
            {
                StopAndCleanup(suppressStoppedEvent: true);
                // Queued tracks will never play, so their files are deleted.
                foreach (var item in _queue) { try { if (File.Exists(item.FilePath)) File.Delete(item.FilePath); } catch { } }
                _queue.Clear();
                try { Hide(); } catch { }
            }
            catch { }
        }

        public void ForceDestroyHandle()
        {
            try { if (IsHandleCreated) DestroyHandle(); } catch { }
        }

        private async Task PlayNextAsync(bool suppressStoppedEvent = false)
        {
            // Single-advance guard. A call made while another advance is awaiting is dropped, so
            // one track end never starts two tracks.
            if (_isAdvancing) return;
            _isAdvancing = true;
            try
            {
                StopAndCleanup(suppressStoppedEvent: suppressStoppedEvent);
                if (_queue.Count > 0)
                {
                    var item = _queue[0];
                    _queue.RemoveAt(0);
                    await PlayQueueItemAsync(item, isFallback: false);
                    return;
                }
                if (_fallbackEnabledCheck.Checked && !string.IsNullOrWhiteSpace(_playlistBox.Text))
                {
                    var fallbackItem = await GetNextFallbackItemAsync();
                    if (fallbackItem != null) await PlayQueueItemAsync(fallbackItem, isFallback: true);
                    else FireQueueEmpty();
                    return;
                }
                FireQueueEmpty();
            }
            finally { _isAdvancing = false; }
        }

        private async Task PreemptAndPlayNextAsync()
        {
            if (_isAdvancing) return;
            _isAdvancing = true;
            try
            {
                StopAndCleanup(suppressStoppedEvent: true);
                // Plays the next request, or reports an empty queue; it does not fall back to the
                // background playlist.
                if (_queue.Count > 0) { var item = _queue[0]; _queue.RemoveAt(0); await PlayQueueItemAsync(item, isFallback: false); }
                else FireQueueEmpty();
            }
            finally { _isAdvancing = false; }
        }

        private void FireQueueEmpty()
        {
            _current = null; _currentIsFallback = false;
            _nowPlayingLabel.Text = "Nothing playing";
            _playPauseButton.Text = "⏸ Pause"; UpdateQueueLabel(); UpdateFallbackStatus();
            OnQueueEmpty?.Invoke();
        }

        private async Task PlayQueueItemAsync(QueueItem item, bool isFallback)
        {
            // A track played after Shutdown (the backend was switched away and back) revives the
            // player, so the end of this track advances the queue again.
            _isShuttingDown = false;
            _current = item; _currentIsFallback = isFallback;
            _nowPlayingLabel.Text = $"▶ {item.Title}\n{item.Artist}";
            _isPaused = false;
            _playPauseButton.Text = "⏸ Pause";
            // Handlers run on a pool thread so they cannot delay playback. They must not touch
            // controls directly.
            _ = Task.Run(() => OnTrackStarted?.Invoke(item.Title, item.Artist, item.AlbumArtBase64));
            UpdateQueueLabel(); UpdateFallbackStatus();
            await Task.Delay(100);
            try
            {
                _reader = new MediaFoundationReader(item.FilePath);
                _waveOut = new WaveOutEvent();
                try { _waveOut.Init(_reader); }
                catch { try { _waveOut.Dispose(); } catch { } _waveOut = null; try { _reader.Dispose(); } catch { } _reader = null; throw; }
                _waveOut.Volume = _volume;
                _waveOut.PlaybackStopped += (s, e) =>
                {
                    // The flag drops stop events raised while StopAndCleanup stops playback on
                    // purpose, and the sender check drops those delivered after it, from an output
                    // already released. Only an undisturbed stop, such as the track ending,
                    // advances the queue.
                    if (_suppressAutoAdvance || _isShuttingDown || s != _waveOut) return;
                    // PlaybackStopped is raised off the UI thread, so the advance is posted back
                    // to it. Once the handle is gone, the track end is ignored.
                    try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => _ = PlayNextAsync())); } catch { }
                };
                _waveOut.Play();
                OnPlaybackStateChanged?.Invoke(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not play audio:\n{ex.Message}", "Playback Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Awaited, so the advance that called this clears the guard only once this one has
                // finished.
                _suppressAutoAdvance = true; _isAdvancing = false; await PlayNextAsync(suppressStoppedEvent: true);
            }
        }

        private async Task<QueueItem?> GetNextFallbackItemAsync()
        {
            if (ResolvePlaylist == null || PrepareVideo == null) return null;
            // The playlist is resolved only when no list is cached or the last entry has been
            // used. After one full pass, the next call fetches it again, so the playlist repeats.
            if (_fallbackIds.Count == 0 || _fallbackIndex >= _fallbackIds.Count)
            {
                UpdateFallbackStatus(refreshing: true);
                var resolved = await ResolvePlaylist(_playlistBox.Text);
                _fallbackIds.Clear(); _fallbackIds.AddRange(resolved); _fallbackIndex = 0;
                if (_fallbackIds.Count == 0) return null;
            }
            var entry = _fallbackIds[_fallbackIndex];
            _fallbackIndex++;
            var (filePath, title, artist, albumArt) = await PrepareVideo(entry.VideoId);
            // A null path means this entry could not be prepared. It is skipped and the next one
            // is tried. At the end of the list the method returns null for this round instead of
            // re-resolving.
            if (filePath == null)
            {
                if (_fallbackIndex >= _fallbackIds.Count) return null;
                return await GetNextFallbackItemAsync();
            }
            // Prepared metadata wins. Playlist metadata fills blanks, then fixed defaults do.
            if (string.IsNullOrWhiteSpace(title)) title = entry.Title;
            if (string.IsNullOrWhiteSpace(artist)) artist = entry.Artist;
            if (string.IsNullOrWhiteSpace(title)) title = "(Unknown title)";
            if (string.IsNullOrWhiteSpace(artist)) artist = "YouTube";
            return new QueueItem { FilePath = filePath, Title = title, Artist = artist, AlbumArtBase64 = albumArt };
        }

        private async Task PlayNowAsync()
        {
            string url = _playlistBox.Text.Trim();
            if (string.IsNullOrEmpty(url)) { MessageBox.Show("Paste a YouTube playlist URL first.", "Play Now", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (ResolvePlayNowFromPlaylist == null) return;
            _playNowButton.Enabled = false; _playNowButton.Text = "…";
            try
            {
                var result = await ResolvePlayNowFromPlaylist(url);
                if (result == null) { MessageBox.Show("Couldn't resolve. Make sure Playlist is NOT set to PRIVATE.", "Play Now", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Inserted at the front, so it plays before waiting requests.
                _queue.Insert(0, new QueueItem { FilePath = result.Value.FilePath!, Title = result.Value.Title, Artist = result.Value.Artist, AlbumArtBase64 = result.Value.AlbumArt });
                UpdateQueueLabel();
                // If a track is playing, it is stopped and replaced. Otherwise playback starts
                // normally.
                if (_current == null && !_isAdvancing) await PlayNextAsync();
                else await PreemptAndPlayNextAsync();
            }
            catch (Exception ex) { MessageBox.Show($"Play Now failed:\n{ex.Message}", "Play Now", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _playNowButton.Enabled = true; _playNowButton.Text = "▶ Play Now"; }
        }

        private void StopAndCleanup(bool suppressStoppedEvent)
        {
            // Set before stopping so the PlaybackStopped handler ignores this stop; always reset
            // afterwards.
            _suppressAutoAdvance = suppressStoppedEvent;
            try { if (_waveOut != null) { try { _waveOut.Stop(); _waveOut.Dispose(); } catch { } _waveOut = null; } if (_reader != null) { try { _reader.Dispose(); } catch { } _reader = null; } }
            finally { _suppressAutoAdvance = false; }
            // The reader and output are disposed above before this delete, so the file is no
            // longer open. Each track's file is removed once it stops.
            if (_current != null && File.Exists(_current.FilePath)) { try { File.Delete(_current.FilePath); } catch { } }
            _current = null; _isPaused = false;
        }

        private void TogglePlayPause()
        {
            if (_waveOut == null) return;
            if (_isPaused) { _waveOut.Play(); _isPaused = false; _playPauseButton.Text = "⏸ Pause"; OnPlaybackStateChanged?.Invoke(true); }
            else { _waveOut.Pause(); _isPaused = true; _playPauseButton.Text = "▶ Play"; OnPlaybackStateChanged?.Invoke(false); }
        }

        private void UpdateQueueLabel()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { if (!IsHandleCreated) return; try { BeginInvoke(new Action(UpdateQueueLabel)); } catch (InvalidOperationException) { } return; }
            if (_queue.Count == 0) _queueLabel.Text = "Queue: empty";
            else if (_queue.Count == 1) _queueLabel.Text = $"Queue: {_queue[0].Title}";
            else _queueLabel.Text = $"Queue: {_queue[0].Title} (+{_queue.Count - 1} more)";
        }

        private void UpdateFallbackStatus(bool refreshing = false)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { if (!IsHandleCreated) return; try { BeginInvoke(new Action(() => UpdateFallbackStatus(refreshing))); } catch (InvalidOperationException) { } return; }
            if (!_fallbackEnabledCheck.Checked) { _fallbackStatusLabel.Text = "Status: disabled"; _fallbackStatusLabel.ForeColor = Color.FromArgb(160, 160, 160); return; }
            if (string.IsNullOrWhiteSpace(_playlistBox.Text)) { _fallbackStatusLabel.Text = "Status: paste a playlist URL above"; _fallbackStatusLabel.ForeColor = Color.FromArgb(220, 180, 100); return; }
            if (refreshing) { _fallbackStatusLabel.Text = "Status: resolving playlist…"; _fallbackStatusLabel.ForeColor = Color.FromArgb(220, 180, 100); return; }
            // Math.Min keeps the number within range. With 20 tracks and all played (index 20), it
            // shows 20, not 21.
            if (_fallbackIds.Count > 0) { int nextNumber = Math.Min(_fallbackIndex + 1, _fallbackIds.Count); _fallbackStatusLabel.Text = $"Status: ready — {_fallbackIds.Count} tracks (next: {nextNumber})"; _fallbackStatusLabel.ForeColor = Color.FromArgb(100, 220, 120); return; }
            _fallbackStatusLabel.Text = "Status: ready (playlist will resolve when queue empties)"; _fallbackStatusLabel.ForeColor = Color.FromArgb(100, 220, 120);
        }

        public void SetVisible(bool visible)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetVisible(visible))); return; }
            if (IsDisposed || Disposing) return;
            if (visible)
            {
                // The taskbar button follows visibility, so a hidden player leaves no button.
                if (!ShowInTaskbar) ShowInTaskbar = true;
                if (!Visible) Show();
                WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
            }
            else { Hide(); ShowInTaskbar = false; }
        }

        public void RequestShow() => ShowRequested = true;
        public void ShowPlayer() => SetVisible(true);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _autoShowTimer?.Dispose();
                // Stopping with the event suppressed keeps disposal from starting another track.
                StopAndCleanup(suppressStoppedEvent: true);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// FilePath is a local audio file that the form deletes after playback or on shutdown.
        /// </summary>
        private class QueueItem
        {
            public string FilePath { get; set; } = "";
            public string Title { get; set; } = "";
            public string Artist { get; set; } = "";
            public string? AlbumArtBase64 { get; set; }
        }
    }
}
