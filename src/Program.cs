using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.Media.Control;

namespace MusicNowPlaying
{
    /// <summary>
    /// All state is held in static fields shared by the UI thread, thread-pool tasks and WinRT
    /// event callbacks. Only the server fields, the client list, the session swap and the track
    /// fields have locks; the Twitch and YouTube fields are read and written without one.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The session whose MediaPropertiesChanged and PlaybackInfoChanged events are attached. It
        /// is replaced only inside UpdateCurrentSession, which detaches the old handlers first, so
        /// at most one session feeds updates at a time.
        /// </summary>
        private static GlobalSystemMediaTransportControlsSession? _currentSession;
        private static string _lastTitle = "";
        private static string _lastArtist = "";
        /// <summary>
        /// Null means the track had no readable thumbnail. BroadcastTrackInfo compares it by string
        /// equality, so the same art arriving again does not count as a change.
        /// </summary>
        private static string? _lastAlbumArtBase64 = null;
        private static bool _lastIsPlaying = false;
        private static string _currentSongInfo = "No music playing";
        /// <summary>
        /// It starts as an empty JSON object, so a client that connects before any track has been
        /// seen gets "{}", the same payload UpdateCurrentSession sends to clear the widget.
        /// </summary>
        private static string _lastMessage = "{}"; // the last widget message broadcast, sent to each new client
        private static GlobalSystemMediaTransportControlsSessionManager? _sessionManager;
        private static NotifyIcon? _trayIcon;
        private static HttpListener? _httpListener;
        private static CancellationTokenSource? _serverCts;
        /// <summary>
        /// Serializes every swap of _httpListener and _serverCts between StartWebSocketServer,
        /// ChangePort and CleanupWebSocketServer, so two accept loops are never started for the
        /// same field pair.
        /// </summary>
        private static readonly object _serverLock = new();
        /// <summary>
        /// Guards _connectedClients only. Every reader copies the list under this lock and then
        /// sends or closes outside it, so a slow socket never holds the lock.
        /// </summary>
        private static readonly object _clientsLock = new();
        private static readonly List<OverlayClient> _connectedClients = new();
        /// <summary>
        /// UpdateCurrentSession holds this for its whole detach, lookup and attach sequence,
        /// because both the watchdog task and WinRT SessionsChanged callbacks can call it at the
        /// same moment.
        /// </summary>
        private static readonly object _sessionLock = new();   // guards _currentSession swap/unsubscribe
        /// <summary>
        /// BroadcastTrackInfo holds this while it compares and updates the cached fields and builds
        /// the message. Other writers of these fields do not take it.
        /// </summary>
        private static readonly object _stateLock  = new();   // guards _lastTitle, _lastArtist, etc.

        // Shared HttpClient — reused across all calls, has a 5-second timeout
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Compared against the remote version through ParseVersion. It must stay in a form
        /// Version.TryParse accepts (two to four dot-separated numbers, optional leading v), or
        /// IsNewerVersion returns false and no update is ever offered.
        /// </summary>
        private const string CurrentVersion = "1.12.4";
        /// <summary>
        /// Primary update source, parsed as JSON into UpdateInfo. FetchUpdateInfoAsync appends a
        /// query string holding the current Unix seconds on each request.
        /// </summary>
        private const string VersionCheckUrl = "https://drasato.example/updates/version.json";
        /// <summary>
        /// Fallback source whose whole trimmed body is taken as the version string. It is requested
        /// without the time query suffix.
        /// </summary>
        private const string FallbackVersionUrl = "https://drasato.example/updates/version.txt";
        /// <summary>
        /// Opened by the Configure Widget menu item, after a port change with the new port added as
        /// a query parameter, and by the update dialog when the remote info carries no download
        /// URL.
        /// </summary>
        private const string SettingsPageUrl = "https://drasato.example/tools/music-widget-settings/";

        // OAuth loopback ports (separate from the widget port)
        private const int SpotifyOAuthPort = 8888;
        /// <summary>
        /// Must match the redirect port given in the Twitch setup steps shown in ShowTwitchDialog;
        /// LinkTwitchAccountAsync passes it to TwitchAuth.AuthorizeAsync.
        /// </summary>
        private const int TwitchOAuthPort = 8889;

        // Configurable settings
        private static int _currentPort = 8088;
        /// <summary>
        /// Empty until the user saves one in the Music Source dialog. SpotifyBackend reads it
        /// through a lambda each time it asks SpotifyTokenCache for a token, so a later change is
        /// picked up.
        /// </summary>
        private static string _spotifyClientId = "";

        // Twitch
        private static TwitchChatClient? _twitchClient;
        /// <summary>
        /// Rebuilt on every successful ConnectTwitchAsync and set to null by Disconnect and by
        /// unlinking the bot. BroadcastTrackInfo reads it to report track changes.
        /// </summary>
        private static SongRequestService? _songRequestService;
        /// <summary>
        /// Exists only while redemptions are enabled and a broadcaster is linked and found.
        /// ShowTwitchDialog reads its IsConnected to show the redemptions status.
        /// </summary>
        private static TwitchEventSubClient? _eventSubClient;
        private static string _twitchChannel = "";
        private static string _twitchBot = "";
        /// <summary>
        /// Seconds between requests. LoadConfig accepts any value of 0 or more, and the Twitch
        /// dialog limits input to 0 through 3600.
        /// </summary>
        private static int _twitchCooldown = 120;
        /// <summary>
        /// LoadConfig accepts any value of 1 or more, and the Twitch dialog limits input to 1
        /// through 100.
        /// </summary>
        private static int _twitchMaxQueue = 10;
        private static bool _twitchEnabled = true;
        private static bool _twitchRedemptionsEnabled = false;
        /// <summary>
        /// Empty until a reward is picked in the Twitch dialog. RefundChannelPointsAsync falls back
        /// to it when a redemption arrives without its own reward id.
        /// </summary>
        private static string _twitchRewardId = "";
        /// <summary>
        /// Written by ConnectTwitchAsync and by EventSub's OnError. The Twitch dialog and the Music
        /// Source reconnect button show it after a failed or partial connect.
        /// </summary>
        private static string _lastEventSubError = "";

        // Audio playback backend ("spotify" or "youtube")
        private static string _audioBackend = "spotify";

        // YouTube player
        private static YoutubePlayerForm? _youtubePlayer;
        /// <summary>
        /// Created together with the player in EnsureYoutubePlayerCreated and cleared at shutdown.
        /// ConnectTwitchAsync uses it as the song request backend when YouTube is selected.
        /// </summary>
        private static YoutubeBackend? _youtubeBackend;
        /// <summary>
        /// Both background-playlist fields are loaded from config, handed to the player through
        /// RestoreFallbackConfig and written back whenever the player raises
        /// OnFallbackConfigChanged.
        /// </summary>
        private static bool _ytBgEnabled;
        private static string _ytBgPlaylist = "";
        /// <summary>
        /// Marked volatile because the watchdog, thread-pool tasks and WinRT callbacks read it
        /// without a lock while the player's events set and clear it.
        /// </summary>
        private static volatile bool _youtubeIsPlaying; // true while YouTube track is playing (YouTube owns widget updates)
        /// <summary>
        /// Defaults to true. It controls whether OnTrackStarted shows the player window and is
        /// changed by the audio-only checkbox in the Music Source dialog.
        /// </summary>
        private static bool _youtubePlayerVisible = true;
        /// <summary>
        /// Completed once by OnFirstIdle after the message loop is running.
        /// RunContinuationsAsynchronously keeps awaiting code from running inline on the UI thread
        /// inside TrySetResult.
        /// </summary>
        private static readonly TaskCompletionSource _uiReady =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Its window handle belongs to the UI thread, so BeginInvoke on it from any thread queues
        /// the call onto the UI thread's message loop.
        /// </summary>
        private static Control? _uiAnchor; // hidden control on the UI thread — BeginInvoke target for background threads
        /// <summary>
        /// Stays -1 until Main stores the UI thread id. Code compares the current thread id against
        /// it to decide whether to call WinForms directly or marshal first.
        /// </summary>
        private static int _uiThreadId = -1;

        // Single-instance guard
        private static Mutex? _singleInstanceMutex;
        /// <summary>
        /// Any process that creates a mutex with this name first holds the single-instance slot;
        /// changing the string would let two copies run and compete for the same port.
        /// </summary>
        private const string MutexName = "PulseTunes_SingleInstance_9C3B4F1D";

        // Config file path
        private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PulseTunes.config");

        /// <summary>
        /// WinForms and the Clipboard.SetText call in the Music Source dialog need a
        /// single-threaded apartment on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Recorded first, because ShowFatalError, EnsureYoutubePlayerCreated and
            // ShowPortErrorDialog compare against it and may run as soon as handlers are attached.
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;

            // Single-instance guard — a second copy shows a message and exits instead of
            // fighting over the same WebSocket port.
            _singleInstanceMutex = new Mutex(true, MutexName, out bool isNewInstance);
            // isNewInstance is false when another process already owns the named mutex, so this
            // copy ends before it shows the tray icon or binds any port.
            if (!isNewInstance)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Pulse Tunes is already running.\n\nCheck your system tray (near the clock — you may need to click the ^ arrow).",
                    "Pulse Tunes",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // SetCompatibleTextRenderingDefault throws once a window exists, so both calls stay
            // ahead of the tray icon, the menu and every dialog built below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Route UI-thread and unhandled exceptions to a visible error dialog instead of
            // letting the app die silently; unobserved task exceptions are only marked observed.
            Application.ThreadException += (s, e) => ShowFatalError(e.Exception, "UI");
            // ExceptionObject is not always an Exception; in that case the cast yields null and
            // ShowFatalError shows an empty message line.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                ShowFatalError(e.ExceptionObject as Exception, "background");
            // Faulted fire-and-forget tasks, of which this file starts many with the discard
            // pattern, are only marked observed here and nothing is shown to the user.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                e.SetObserved();
            };

            // Load settings first
            LoadConfig();

            // Clear stale cached artwork images (from runs that exited without cleanup)
            try
            {
                // Files matching pulse_tunes_* in the temp folder are deleted only when their last
                // write is more than one hour old; a file written 30 minutes ago stays, since a
                // running copy may still use it.
                string tempDir = System.IO.Path.GetTempPath();
                foreach (string stale in System.IO.Directory.GetFiles(tempDir, "pulse_tunes_*"))
                {
                    // Each delete has its own try so one locked or protected file does not stop
                    // the rest of the sweep.
                    try
                    {
                        if (System.IO.File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddHours(-1))
                            System.IO.File.Delete(stale);
                    }
                    catch { }
                }
            }
            catch { }

            // --- Tray icon ---
            _trayIcon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = "Pulse Tunes",
                Visible = true
            };

            // The tray context menu is the app's only visible interface; every item's click
            // handler runs on the UI thread.
            var menu = new ContextMenuStrip();
            // The first item is disabled so it acts as a title line and cannot be clicked.
            menu.Items.Add("Pulse Tunes • drasato.example").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("🎨 Configure Widget").Click += (s, e) =>
            {
                // UseShellExecute must be true to open a URL in the default browser; on .NET Core
                // and later the default is false and the start would fail.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = SettingsPageUrl,
                    UseShellExecute = true
                });
            };

            menu.Items.Add("🎵 Music Source").Click += (s, e) => ShowMusicSourceDialog();

            menu.Items.Add("▶️ YouTube Player").Click += (s, e) => OpenYoutubePlayerWindow();

            menu.Items.Add("🟣 Twitch").Click += (s, e) => ShowTwitchDialog();

            menu.Items.Add("⚙️ Change Port").Click += (s, e) => ShowChangePortDialog();

            // The async lambda behaves as an async void handler, so exceptions escaping it would
            // crash; CheckForUpdates catches everything itself.
            menu.Items.Add("🔄 Check for Updates").Click += async (s, e) =>
                await CheckForUpdates(showDialogIfUpToDate: true);

            menu.Items.Add("ℹ️ About").Click += (s, e) => ShowAboutPopup();
            menu.Items.Add(new ToolStripSeparator());
            // ShutdownApplication ends the process with Environment.Exit, so nothing after this
            // click returns to the menu.
            menu.Items.Add("❌ Exit").Click += (s, e) => ShutdownApplication();

            _trayIcon.ContextMenuStrip = menu;

            // Register cleanup handlers
            Application.ApplicationExit += (s, e) => CleanupWebSocketServer();
            // Both handlers call CleanupWebSocketServer, which nulls its fields and swallows
            // errors, so running it after ShutdownApplication already did is harmless.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanupWebSocketServer();

            // Media session + WebSocket server
            try
            {
                // Blocks the UI thread for up to 15 seconds, but the tray icon already exists at
                // this point, so the user still sees it while Windows answers.
                _sessionManager = GetSessionManagerWithTimeout();

                if (_sessionManager == null)
                {
                    // Media session manager never responded. Keep the app alive with the
                    // WebSocket server + YouTube player working; the watchdog below retries.
                    UpdateTrayTooltip("Pulse Tunes - waiting for the Windows media session…");
                }
                else
                {
                    // Handlers are attached before the first UpdateCurrentSession, and that call
                    // picks up a session that was already current at startup.
                    _sessionManager.SessionsChanged += OnSessionsChanged;
                    UpdateCurrentSession();
                }

                // A failure here shows a port dialog and leaves the server stopped, but startup
                // goes on so the user can pick another port from the menu.
                StartWebSocketServer();

                // Create the YouTube player and auto-connect Twitch only after the
                // UI message loop is running.
                _ = Task.Run(async () =>
                {
                    // Waits until OnFirstIdle has created the UI anchor, since player creation is
                    // marshalled through it.
                    await _uiReady.Task;
                    // From this background task the call only posts creation to the UI thread and
                    // returns at once, so the player may not exist yet when the delay starts.
                    EnsureYoutubePlayerCreated();
                    // Two seconds of slack between queuing the player creation and the Twitch
                    // auto-connect, which may need the YouTube backend.
                    await Task.Delay(2000);
                    TryAutoConnectTwitch();
                });

                // Session watchdog — every 5s retry the media session manager if startup
                // timed out, and pick up a changed current session.
                _ = Task.Run(async () =>
                {
                    // The watchdog runs for the life of the process; only Environment.Exit ends
                    // it.
                    while (true)
                    {
                        await Task.Delay(5000);
                        // While a YouTube track plays, session switching is skipped entirely,
                        // matching the early return in UpdateCurrentSession.
                        if (_youtubeIsPlaying) continue;
                        // Only reached when the startup request timed out or failed. A successful
                        // retry subscribes and reads the current session, and later rounds take
                        // the else path.
                        if (_sessionManager == null)
                        {
                            try
                            {
                                _sessionManager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                                _sessionManager.SessionsChanged += OnSessionsChanged;
                                UpdateCurrentSession();
                            }
                            catch { }
                            // Whether the retry worked or not, this round ends; the next check
                            // comes five seconds later.
                            continue;
                        }
                        try
                        {
                            // The WinRT session object may differ from the cached one, so sessions
                            // are compared by their app id rather than by reference.
                            var current = _sessionManager.GetCurrentSession();
                            // A different app id, or no cached session at all, triggers a full
                            // swap. The same app with new track data is left to the media event
                            // handlers.
                            if (current != null && _currentSession?.SourceAppUserModelId != current.SourceAppUserModelId)
                                UpdateCurrentSession();
                            else if (current != null && _currentSession == null)
                                UpdateCurrentSession();
                        }
                        catch { }
                    }
                });

                // Sets the initial tooltip; if the session manager is still pending, this replaces
                // the waiting text set above.
                UpdateTrayTooltip($"Pulse Tunes (Port {_currentPort}) - Waiting for music");

                // Background update check (skip the dialog if up to date)
                _ = Task.Run(async () =>
                {
                    // The background check waits three seconds after startup and passes false, so
                    // the user only sees a dialog when a newer version exists.
                    await Task.Delay(3000);
                    await CheckForUpdates(false);
                });

                // Tell the user the app actually started, since a windowless tray app
                // gives no other sign of life.
                System.Windows.Forms.MessageBox.Show(
                    "Pulse Tunes is now running in your system tray.\n\nLook near the clock — you may need to click the ^ arrow to see the icon.",
                    "Pulse Tunes started",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Idle fires only once the message loop below is pumping, which is the earliest
                // point where a control made on this thread can receive BeginInvoke calls.
                Application.Idle += OnFirstIdle;
                // Runs with no main form, so the loop keeps going until Application.Exit, which
                // only ShutdownApplication calls.
                Application.Run();
            }
            catch (Exception ex)
            {
                // Any startup exception ends Main after this message, which ends the process.
                System.Windows.Forms.MessageBox.Show("Startup error: " + ex.Message);
                UpdateTrayTooltip("ERROR: Could not start bridge");
            }
        }

        /// <summary>
        /// Runs exactly once, on the first idle of the UI message loop, and then unblocks
        /// everything waiting on _uiReady.
        /// </summary>
        private static void OnFirstIdle(object? sender, EventArgs e)
        {
            // Detaching first keeps later idle events, which fire often, from making more anchors.
            Application.Idle -= OnFirstIdle;

            try
            {
                // A plain Control that is never shown; creating it here binds its handle to the UI
                // thread for later BeginInvoke calls.
                _uiAnchor = new Control();
                _uiAnchor.CreateControl(); // force UI-thread handle creation before background use
            }
            catch (Exception)
            {
            }

            // Completed even if the anchor could not be made, so waiters do not hang;
            // EnsureYoutubePlayerCreated then falls back to an open form or does nothing.
            _uiReady.TrySetResult();
        }

        // Shows a readable dialog for anything that would otherwise close the app silently.
        private static void ShowFatalError(Exception? ex, string source)
        {
            try
            {
                // ex may be null, as the background handler passes, and then the text simply has
                // an empty line where the message would go.
                string msg = $"Pulse Tunes hit an unexpected {source} error.\n\n{ex?.Message}\n\n" +
                             "The app keeps running; if this repeats, restart Pulse Tunes.";

                // On the UI thread, or while any form is open, a normal modal box works. Otherwise
                // ServiceNotification shows the box without an owner window, so it can appear from
                // any thread.
                if (Thread.CurrentThread.ManagedThreadId == _uiThreadId ||
                    Application.OpenForms.Count > 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        msg,
                        "Pulse Tunes",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    // No UI to own the dialog — show it as a service notification instead.
                    System.Windows.Forms.MessageBox.Show(
                        msg,
                        "Pulse Tunes",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.ServiceNotification);
                }
            }
            catch
            {
                // If even this fails, nothing we can do — stay silent rather than loop.
            }
        }

        // RequestAsync can hang; run it off-thread and cap the wait so the tray icon
        // still appears.
        private static GlobalSystemMediaTransportControlsSessionManager? GetSessionManagerWithTimeout()
        {
            // The task fills this captured local. manager stays null on failure or timeout.
            GlobalSystemMediaTransportControlsSessionManager? manager = null;
            // The await runs inside Task.Run with no synchronization context, so its continuation
            // does not need the UI thread, which task.Wait below is blocking. Awaiting directly on
            // the UI thread would deadlock.
            var task = Task.Run(async () =>
            {
                try
                {
                    // On success this writes the captured local; after a timeout the task may
                    // still write it later, but that value is no longer read.
                    manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                }
                catch (Exception)
                {
                    // A failure just leaves the app without a session manager.
                }
            });

            // Waits at most 15 seconds. On timeout the request keeps running in the background
            // while Main continues with no manager.
            if (!task.Wait(TimeSpan.FromSeconds(15)))
                return null; // Windows never answered — the session watchdog retries later

            return manager;
        }

        /// <summary>
        /// Makes the player and its backend once, on the UI thread, and wires every player event
        /// into the broadcast path. Repeat calls while a live player exists return at once.
        /// </summary>
        private static void EnsureYoutubePlayerCreated()
        {
            // Checked again after marshalling, so two queued calls from background threads still
            // make only one player, since both run in order on the UI thread.
            if (_youtubePlayer != null && !_youtubePlayer.IsDisposed)
                return;

            // WinForms creation/event wiring must happen on the UI thread because
            // the player constructor captures SynchronizationContext.Current.
            // When called from a background task, marshal back first.
            if (Thread.CurrentThread.ManagedThreadId != _uiThreadId)
            {
                // Off the UI thread a live control is needed to post the call. Before OnFirstIdle
                // has run there may be none, and creation is then skipped.
                var anchor = GetOrCreateUiAnchor();
                if (anchor == null || anchor.IsDisposed || !anchor.IsHandleCreated)
                {
                    return;
                }

                try
                {
                    // Re-enters this same method on the UI thread, where the thread check passes
                    // and the player is actually built.
                    anchor.BeginInvoke(EnsureYoutubePlayerCreated);
                }
                catch (InvalidOperationException)
                {
                }
                // The marshalled path returns before the player exists, so a caller reading
                // _youtubeBackend right after can still see null, as ConnectTwitchAsync handles.
                return;
            }

            var player = new YoutubePlayerForm();
            // Stored before any event is wired, so the IsDisposed check at the top sees this
            // player on any call that follows.
            _youtubePlayer = player;
            // The handle is made now, on this thread, so calls and track ends from other threads are
            // posted here even while the player stays hidden (CreateControl skips a hidden form).
            _ = player.Handle;

            // Sets the flag before broadcasting, so Windows session handlers racing this event
            // already back off. Album is sent empty because the player supplies none.
            player.OnTrackStarted += (title, artist, albumArt) =>
            {
                _youtubeIsPlaying = true;
                BroadcastTrackInfo(title, artist, "", true, albumArt);
                // The window is shown only when the audio-only setting is off, and only if it is
                // not already visible.
                if (_youtubePlayerVisible && !player.Visible)
                    player.RequestShow();
            };

            // When the queue runs out, the Windows session becomes the widget source again, and
            // ForceSendUpdate reads it at once instead of waiting for its next event.
            player.OnQueueEmpty += () =>
            {
                _youtubeIsPlaying = false;
                ForceSendUpdate();
            };

            player.OnPlaybackStateChanged += (playing) =>
            {
                // Ignored unless a YouTube track is active, so a pause in an idle player does not
                // touch the widget.
                if (!_youtubeIsPlaying) return;
                // Rebroadcasts the cached title, artist and art with the new playing flag. The
                // flag differs from the cached one, so BroadcastTrackInfo's repeat check lets it
                // through.
                BroadcastTrackInfo(_lastTitle, _lastArtist, "", playing, _lastAlbumArtBase64);
            };

            // Persist background-playlist settings the moment they're edited
            // (the widget window can be closed, so don't rely on close alone)
            player.OnFallbackConfigChanged += () =>
            {
                // Copies the player's current background settings into the static fields that
                // SaveConfig writes.
                _ytBgEnabled = player.BackgroundMusicEnabled;
                _ytBgPlaylist = player.BackgroundMusicPlaylist;
                SaveConfig();
            };

            // The backend wraps the player for song requests, and the four delegates below let the
            // player hand playlist, video and play-now lookups back to it.
            var ytBackend = new YoutubeBackend(player);
            _youtubeBackend = ytBackend;
            player.ResolvePlaylist = ytBackend.ResolvePlaylistAsync;
            // The adapter passes empty strings for title and artist, since the player asks with
            // only a video id here.
            player.PrepareVideo = videoId => ytBackend.PrepareVideoAsync(videoId, "", "");
            player.ResolvePlayNowFromPlaylist = ytBackend.ResolvePlayNowFromPlaylistAsync;
            player.ResolvePlayNowFromSearch = ytBackend.ResolvePlayNowAsync;
            // Runs after every handler is wired, so restoring the saved playlist cannot fire a
            // change event that nothing hears.
            player.RestoreFallbackConfig(_ytBgPlaylist, _ytBgEnabled);
        }

        /// <summary>
        /// Returns the hidden anchor if it is alive, else the first open form, else null. It builds
        /// nothing, so before OnFirstIdle with no forms open the result is null.
        /// </summary>
        private static Control? GetOrCreateUiAnchor()
        {
            if (_uiAnchor != null && !_uiAnchor.IsDisposed)
                return _uiAnchor;

            // An open form is always a safe UI-thread marshal target.
            if (Application.OpenForms.Count > 0)
                return Application.OpenForms[0];

            return null;
        }

        /// <summary>
        /// Reads one key=value pair per line. Unknown keys, lines without '=' and lines starting
        /// with '=' are skipped, and invalid numbers keep the defaults.
        /// </summary>
        private static void LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var lines = File.ReadAllLines(ConfigPath);
                    foreach (var line in lines)
                    {
                        // Only the first '=' splits the line, so "a=b=c" gives key "a" and value
                        // "b=c", and values may hold '=' themselves.
                        int idx = line.IndexOf('=');
                        if (idx > 0)
                        {
                            string key = line.Substring(0, idx).Trim();
                            string value = line.Substring(idx + 1).Trim();
                            switch (key)
                            {
                                case "port":
                                    if (int.TryParse(value, out int port))
                                    {
                                        // Ports outside 1024 through 65535 are ignored, so a
                                        // stored 80 leaves the 8088 default in place.
                                        if (port >= 1024 && port <= 65535)
                                            _currentPort = port;
                                    }
                                    break;
                                case "spotify_client_id":
                                    _spotifyClientId = value;
                                    break;
                                case "twitch_channel":
                                    _twitchChannel = value;
                                    break;
                                case "twitch_bot":
                                    _twitchBot = value;
                                    break;
                                case "twitch_cooldown":
                                    if (int.TryParse(value, out int cd))
                                    {
                                        if (cd >= 0) _twitchCooldown = cd;
                                    }
                                    break;
                                case "twitch_max_queue":
                                    if (int.TryParse(value, out int mq))
                                    {
                                        if (mq >= 1) _twitchMaxQueue = mq;
                                    }
                                    break;
                                case "twitch_enabled":
                                    // Only the exact lowercase text "true" enables; "True" or
                                    // "yes" read as false. SaveConfig always writes lowercase, so
                                    // its own files read back correctly.
                                    _twitchEnabled = value == "true";
                                    break;
                                case "twitch_redemptions_enabled":
                                    _twitchRedemptionsEnabled = value == "true";
                                    break;
                                case "twitch_reward_id":
                                    _twitchRewardId = value;
                                    break;
                                case "audio_backend":
                                    // Stored as written; ShowMusicSourceDialog and
                                    // ConnectTwitchAsync compare only with "youtube".
                                    _audioBackend = value;
                                    break;
                                case "youtube_player_visible":
                                    // Unlike the other flags, anything other than "false" keeps
                                    // the player window visible, so a missing or mistyped value
                                    // defaults to showing it.
                                    _youtubePlayerVisible = value != "false";
                                    break;
                                case "youtube_bg_enabled":
                                    _ytBgEnabled = value == "true";
                                    break;
                                case "youtube_bg_playlist":
                                    _ytBgPlaylist = value;
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // On the first run there is no file, so the defaults are written out and the
                    // user gets a file to edit.
                    SaveConfig();
                }
            }
            catch
            {
                // Any read error resets only the port; fields already read from earlier lines keep
                // their new values.
                _currentPort = 8088;
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current static fields every time. Any failure, such as
        /// a read-only folder, is swallowed and the settings live only in memory.
        /// </summary>
        private static void SaveConfig()
        {
            try
            {
                // LoadConfig looks keys up by name, so the order of these lines does not matter
                // for reading them back.
                var lines = new List<string>
                {
                    $"port={_currentPort}",
                    $"spotify_client_id={_spotifyClientId}",
                    $"twitch_channel={_twitchChannel}",
                    $"twitch_bot={_twitchBot}",
                    $"twitch_cooldown={_twitchCooldown}",
                    $"twitch_max_queue={_twitchMaxQueue}",
                    $"twitch_enabled={(_twitchEnabled ? "true" : "false")}",
                    $"twitch_redemptions_enabled={(_twitchRedemptionsEnabled ? "true" : "false")}",
                    $"twitch_reward_id={_twitchRewardId}",
                    $"audio_backend={_audioBackend}",
                    $"youtube_player_visible={(_youtubePlayerVisible ? "true" : "false")}",
                    $"youtube_bg_enabled={(_ytBgEnabled ? "true" : "false")}",
                    $"youtube_bg_playlist={_ytBgPlaylist}"
                };
                File.WriteAllLines(ConfigPath, lines);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from the tray menu on the UI thread, so EnsureYoutubePlayerCreated builds the
        /// player directly and the null check right after sees the result.
        /// </summary>
        private static void OpenYoutubePlayerWindow()
        {
            EnsureYoutubePlayerCreated();
            if (_youtubePlayer == null || _youtubePlayer.IsDisposed)
            {
                System.Windows.Forms.MessageBox.Show(
                    "YouTube player could not be initialized.",
                    "YouTube Player",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _youtubePlayer.SetVisible(true);
        }

        // ====================== Twitch ======================

        private static void TryAutoConnectTwitch()
        {
            // Auto-connect needs a channel, a bot name and a stored bot link; missing any of these
            // quietly skips it at startup.
            if (string.IsNullOrWhiteSpace(_twitchChannel)) return;
            if (string.IsNullOrWhiteSpace(_twitchBot)) return;
            if (!TwitchTokenStore.HasRole("bot")) return;
            // The result is discarded; a failure shows up only in _lastEventSubError, which the
            // Twitch dialog displays after a manual connect.
            _ = ConnectTwitchAsync(_twitchBot, _twitchChannel);
        }

        /// <summary>
        /// Order is token check, backend choice, chat login, then the swap. The previous chat
        /// client and service are disposed only after the new login works, so a failed attempt
        /// leaves the old connection running.
        /// </summary>
        private static async Task<bool> ConnectTwitchAsync(string bot, string channel)
        {
            try
            {
                // Cleared first so that a stale error from an earlier attempt is not shown for
                // this one.
                _lastEventSubError = "";

                var botCreds = TwitchTokenStore.Load("bot");
                if (botCreds == null)
                {
                    _lastEventSubError = "Bot account not linked — click 'Link Bot'.";
                    return false;
                }

                // Turns the stored refresh credentials into an access token; null means Twitch
                // refused the refresh.
                string? accessToken = await TwitchTokenCache.GetAsync("bot", botCreds.ClientId, botCreds.ClientSecret);
                if (accessToken == null)
                {
                    _lastEventSubError = "Could not refresh the bot token — unlink and link the bot again.";
                    return false;
                }

                IAudioBackend audioBackend;
                // Exact lowercase comparison, matching what the Music Source radio buttons store.
                if (_audioBackend == "youtube")
                {
                    // Wait until the UI thread is running so the player can be created there.
                    await _uiReady.Task;
                    EnsureYoutubePlayerCreated();

                    var ytBack = _youtubeBackend;
                    // Player creation is posted to the UI thread, so the backend may not be set
                    // yet when this runs; that case is reported as not ready.
                    if (ytBack == null)
                    {
                        _lastEventSubError = "YouTube player is not ready yet.";
                        return false;
                    }
                    audioBackend = ytBack;
                }
                else
                {
                    // The backend receives a token factory rather than a token, so each request
                    // asks SpotifyTokenCache and reads the client id at that moment.
                    audioBackend = new SpotifyBackend(() => SpotifyTokenCache.GetAsync(_spotifyClientId));
                }

                var newClient = new TwitchChatClient();
                // Twitch chat login takes the access token as the password with an "oauth:"
                // prefix.
                bool loginOk = await newClient.ConnectAsync(bot, "oauth:" + accessToken, channel);
                if (!loginOk)
                {
                    // Only the new client is disposed; the old client and service in the fields
                    // are untouched.
                    newClient.Dispose();
                    _lastEventSubError = "Twitch chat login failed. Unlink the bot account and link it again.";
                    return false;
                }

                // Kept so they can be disposed after the new pair is installed.
                var oldClient = _twitchClient;
                var oldService = _songRequestService;

                _twitchClient = newClient;
                // A new service is built on every connect, bound to the new chat client and the
                // backend picked above.
                _songRequestService = new SongRequestService(newClient, audioBackend);
                _songRequestService.Configure(_twitchCooldown, _twitchMaxQueue);
                _songRequestService.Enabled = _twitchEnabled;
                // Lets the service ask for a Channel Points refund when a redemption cannot be
                // queued.
                _songRequestService.OnRedemptionFailed += RefundChannelPointsAsync;

                // Not on YouTube: stop the YouTube player so it no longer drives track updates
                if (_audioBackend != "youtube")
                {
                    // Switching away from YouTube also clears the cached track, so the next
                    // Windows session broadcast is not dropped as a repeat.
                    _youtubeIsPlaying = false;
                    _lastTitle = "";
                    _lastArtist = "";
                    _lastAlbumArtBase64 = null;
                    // Stop the player window if it was running
                    try
                    {
                        if (_youtubePlayer != null && !_youtubePlayer.IsDisposed)
                            _youtubePlayer.Shutdown();
                    }
                    catch { }
                }

                // EventSub runs independently of the backend — Channel Points work the same
                if (_twitchRedemptionsEnabled)
                {
                    // Redemptions need the broadcaster's own link, separate from the bot's.
                    var broadcasterCreds = TwitchTokenStore.Load("broadcaster");
                    if (broadcasterCreds == null)
                    {
                        // Record the problem but do NOT fail the whole connect — the chat
                        // backend (YouTube/Spotify) should work even with no broadcaster link
                        _lastEventSubError = "Broadcaster account not linked. Click 'Link Broadcaster'.";
                    }
                    else
                    {
                        string? bcastToken = await TwitchTokenCache.GetAsync("broadcaster", broadcasterCreds.ClientId, broadcasterCreds.ClientSecret);
                        if (bcastToken == null)
                        {
                            _lastEventSubError = "Could not refresh broadcaster token. Re-link the broadcaster account.";
                        }
                        else if (!await ValidateRedemptionScopeAsync(bcastToken))
                        {
                            _lastEventSubError = "Broadcaster token missing channel:read:redemptions scope. Click Unlink next to 'Link Broadcaster', then Link Broadcaster again.";
                        }
                        else
                        {
                            // Looked up from the channel login given to this call.
                            string? broadcasterId = await GetBroadcasterUserIdAsync(broadcasterCreds.ClientId, bcastToken, channel);
                            if (broadcasterId == null)
                            {
                                _lastEventSubError = $"Could not find broadcaster ID for '{channel}'. Check the channel name (no #, exact spelling).";
                            }
                            else
                            {
                                // Any earlier EventSub client is disposed before its field is
                                // replaced, so only one subscription delivers redemptions.
                                _eventSubClient?.Dispose();
                                _eventSubClient = new TwitchEventSubClient();
                                _eventSubClient.OnRedemption += (user, input, redemptionId, rewardId) =>
                                {
                                    // Reads the field at event time rather than capturing a
                                    // service, so redemptions go to whichever service the latest
                                    // connect installed. The returned task is not awaited.
                                    _songRequestService?.HandleRedemptionRequestAsync(user, input, redemptionId, rewardId);
                                };
                                _eventSubClient.OnError += (msg) => _lastEventSubError = msg;
                                // Passes the chosen reward id and the enabled flag as filters; the
                                // Twitch dialog later changes them through UpdateFilters without
                                // reconnecting.
                                await _eventSubClient.ConnectAsync(broadcasterCreds.ClientId, bcastToken, broadcasterId, _twitchRewardId, _twitchRedemptionsEnabled);
                            }
                        }
                    }
                }
                else
                {
                    // With redemptions off, any running EventSub client is torn down on each
                    // connect.
                    _eventSubClient?.Dispose();
                    _eventSubClient = null;
                }

                // Old objects are disposed last, after the new ones are in place and EventSub is
                // set up.
                try { oldService?.Dispose(); } catch { }
                try { oldClient?.Dispose(); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is turned into a false result, with its message kept for the
                // dialogs.
                _lastEventSubError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks Twitch's token validation endpoint, which takes the "OAuth" scheme rather than
        /// "Bearer". Any failure, non-success status or exception counts as a missing scope.
        /// </summary>
        private static async Task<bool> ValidateRedemptionScopeAsync(string accessToken)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, "https://id.twitch.tv/oauth2/validate");
                req.Headers.Add("Authorization", "OAuth " + accessToken);
                var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return false;
                string body = await resp.Content.ReadAsStringAsync();
                // A plain substring search over the raw JSON body rather than parsing the scope
                // list.
                return body.Contains("channel:read:redemptions");
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves a channel login to its numeric user id through the Helix users endpoint. It
        /// returns null on HTTP failure, on no match and on any parse error.
        /// </summary>
        private static async Task<string?> GetBroadcasterUserIdAsync(string clientId, string accessToken, string channelLogin)
        {
            try
            {
                // The login is URL-escaped, so spaces or symbols typed into the channel box cannot
                // break the query string.
                var req = new HttpRequestMessage(HttpMethod.Get, "https://api.twitch.tv/helix/users?login=" + Uri.EscapeDataString(channelLogin));
                req.Headers.Add("Client-Id", clientId);
                req.Headers.Add("Authorization", "Bearer " + accessToken);
                var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var data = doc.RootElement.GetProperty("data");
                // An empty data array means no account has that login; a name typed with a leading
                // '#' ends here too, unless the caller trimmed it.
                if (data.GetArrayLength() == 0) return null;
                return data[0].GetProperty("id").GetString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns every custom reward of the channel as id and title pairs. Null means the request
        /// failed, while an empty list means it worked but found none, and the reward loader
        /// reports the two differently.
        /// </summary>
        private static async Task<List<(string Id, string Title)>?> GetCustomRewardsAsync(string clientId, string accessToken, string broadcasterId)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, $"https://api.twitch.tv/helix/channel_points/custom_rewards?broadcaster_id={broadcasterId}");
                req.Headers.Add("Client-Id", clientId);
                req.Headers.Add("Authorization", "Bearer " + accessToken);
                var resp = await _httpClient.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var data = doc.RootElement.GetProperty("data");
                var list = new List<(string, string)>();
                foreach (var item in data.EnumerateArray())
                {
                    // The '!' assumes both fields exist; if either is missing or not a string, the
                    // exception is caught below and the whole result is null.
                    list.Add((item.GetProperty("id").GetString()!, item.GetProperty("title").GetString()!));
                }
                return list;
            }
            catch { return null; }
        }

        // Called when a redemption fails: cancels the redemption so the viewer's
        // Channel Points are refunded.
        private static async Task<bool> RefundChannelPointsAsync(string redemptionId, string rewardId, string reason)
        {
            try
            {
                // Without a redemption id there is nothing to cancel.
                if (string.IsNullOrEmpty(redemptionId)) return false;
                // A redemption that arrives with no reward id falls back to the reward picked in
                // the Twitch dialog. If both are empty, no request is made.
                string effectiveRewardId = string.IsNullOrEmpty(rewardId) ? _twitchRewardId : rewardId;
                if (string.IsNullOrEmpty(effectiveRewardId)) return false;

                var creds = TwitchTokenStore.Load("broadcaster");
                if (creds == null) return false;

                string? accessToken = await TwitchTokenCache.GetAsync("broadcaster", creds.ClientId, creds.ClientSecret);
                if (accessToken == null) return false;

                // The broadcaster id is looked up again from the saved channel on every refund
                // rather than cached.
                string? broadcasterId = await GetBroadcasterUserIdAsync(creds.ClientId, accessToken, _twitchChannel);
                if (broadcasterId == null) return false;

                // The Helix redemption update takes broadcaster, reward and redemption ids as
                // query parameters, and the PATCH body sets the new status.
                string url = $"https://api.twitch.tv/helix/channel_points/custom_rewards/redemptions?broadcaster_id={broadcasterId}&reward_id={effectiveRewardId}&id={redemptionId}";
                using var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                request.Headers.Add("Client-Id", creds.ClientId);
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                // CANCELED is the status that makes Twitch return the spent points to the viewer.
                var body = new { status = "CANCELED" };
                request.Content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(body),
                    Encoding.UTF8,
                    "application/json");

                using var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                    return true;

                // The error body is read and then discarded; only the boolean reaches the caller.
                await response.Content.ReadAsStringAsync();
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ====================== End Twitch ======================

        // Change port and restart WebSocket server
        private static bool ChangePort(int newPort)
        {
            // Clamped rather than rejected: 70000 becomes 65535 and 80 becomes 1024. The port
            // dialog already rejects such input, so the clamp only guards other callers.
            newPort = Math.Clamp(newPort, 1024, 65535);

            string? error = null;
            bool changed = false;

            lock (_serverLock)
            {
                // Asking for the port already being served is a no-op that reports success without
                // a dialog.
                if (newPort == _currentPort && _httpListener != null && _httpListener.IsListening)
                    return true; // already there

                // Bind the new port FIRST, before touching the current listener, so a
                // blocked port (Windows HTTP.SYS "reserved" range) doesn't stop the widget.
                if (!StartListenerOn(newPort, out var newListener, out error) || newListener == null)
                {
                    // New port unavailable — keep/restore the previous listener so the
                    // widget stays alive. (No-op if the current port is still listening.)
                    if ((_httpListener == null || !_httpListener.IsListening) &&
                        StartListenerOn(_currentPort, out var restored, out _) && restored != null)
                    {
                        // The restore path runs only when nothing is listening, for example after
                        // an earlier failed start; it gets its own token and accept loop.
                        _httpListener = restored;
                        _serverCts = new CancellationTokenSource();
                        var restoredToken = _serverCts.Token;
                        _ = Task.Run(() => AcceptLoopAsync(restored, restoredToken));
                    }
                }
                else
                {
                    // Kept so they can be stopped after the new listener is running.
                    var oldListener = _httpListener;
                    var oldCts = _serverCts;

                    _currentPort = newPort;
                    _httpListener = newListener;
                    _serverCts = new CancellationTokenSource();
                    var token = _serverCts.Token;
                    // The loop receives its own token, so cancelling the old source below cannot
                    // stop it.
                    _ = Task.Run(() => AcceptLoopAsync(newListener, token));

                    // Stop the old listener AFTER the new one is serving
                    try { oldCts?.Cancel(); } catch { }
                    try { oldCts?.Dispose(); } catch { }
                    // Stop and Close make the old loop's pending GetContextAsync fail, and the
                    // loop exits on that exception or on the cancelled token.
                    try { if (oldListener != null) { oldListener.Stop(); oldListener.Close(); } } catch { }

                    // Clients are bound to the old listener — drop them so they reconnect
                    CloseAllClients("Port changed");

                    changed = true;
                }
            }

            // The tooltip and error dialog run after the lock is released, so a modal box waiting
            // for the user does not block other server calls.
            if (changed)
                UpdateTrayTooltip($"Pulse Tunes (Port {_currentPort}) - Waiting for music");
            else if (error != null)
                ShowPortErrorDialog(error);

            return changed;
        }

        // Tries to bind HttpListener to localhost:port. Returns false if Windows refuses.
        private static bool StartListenerOn(int port, out HttpListener? listener, out string? error)
        {
            listener = null;
            error = null;
            var httpListener = new HttpListener();
            try
            {
                httpListener.Prefixes.Add($"http://127.0.0.1:{port}/");
                // Start is where Windows applies reservations and conflicts, and it throws
                // HttpListenerException when the port is refused.
                httpListener.Start();
                listener = httpListener;
                return true;
            }
            catch (Exception ex)
            {
                try { httpListener.Close(); } catch { }
                error = DescribeListenerError(ex, port);
                return false;
            }
        }

        /// <summary>
        /// Turns a listener failure into a user-facing message: access denied becomes the
        /// reserved-port text, sharing violation becomes port-in-use, and any other code or
        /// exception type gets a generic text with its own message.
        /// </summary>
        private static string DescribeListenerError(Exception ex, int port)
        {
            if (ex is HttpListenerException hle)
            {
                switch (hle.ErrorCode)
                {
                    case 5: // ERROR_ACCESS_DENIED
                        return $"Windows has reserved port {port} for another service (HTTP.SYS).\n\n" +
                               "Pick a different port, for example 8090.";
                    case 32: // ERROR_SHARING_VIOLATION
                        return $"Port {port} is already in use by another application.\n\n" +
                               "Close that app or pick a different port.";
                    default:
                        return $"Could not listen on port {port}:\n{hle.Message}";
                }
            }
            return $"Could not listen on port {port}:\n{ex.Message}";
        }

        // Shows a readable popup for a blocked port; off the UI thread it is shown
        // as a service notification.
        private static void ShowPortErrorDialog(string message)
        {
            try
            {
                // On the UI thread a normal modal box is used; from other threads
                // ServiceNotification lets it appear with no owner window.
                if (Thread.CurrentThread.ManagedThreadId == _uiThreadId)
                {
                    System.Windows.Forms.MessageBox.Show(
                        message,
                        "Port unavailable",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        message,
                        "Port unavailable",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.ServiceNotification);
                }
            }
            catch { /* never let an error dialog crash the server */ }
        }

        /// <summary>
        /// Takes every client out of the list under the lock, then starts a close for each outside
        /// it, so slow close handshakes neither hold the lock nor wait on each other.
        /// </summary>
        private static void CloseAllClients(string reason)
        {
            List<OverlayClient> stale;
            lock (_clientsLock)
            {
                stale = new List<OverlayClient>(_connectedClients);
                _connectedClients.Clear();
            }
            foreach (var client in stale)
                _ = CloseClientAsync(client, reason);
        }

        /// <summary>
        /// Sends a normal close frame if the socket is still open, then disposes the socket and its
        /// send gate whatever happened.
        /// </summary>
        private static async Task CloseClientAsync(OverlayClient client, string reason)
        {
            try
            {
                if (client.Socket.State == WebSocketState.Open)
                {
                    // The close handshake is capped at two seconds so an unresponsive peer cannot
                    // keep this task alive.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await client.Socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        reason,
                        timeout.Token).ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                // HandleClient's own finally may dispose the same socket and semaphore again; both
                // places wrap Dispose in try.
                try { client.Socket.Dispose(); } catch { }
                try { client.SendLock.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// With showDialogIfUpToDate false, as in the startup check, only a newer version produces
        /// a dialog; failures and up-to-date results stay silent.
        /// </summary>
        private static async Task CheckForUpdates(bool showDialogIfUpToDate)
        {
            try
            {
                // Null means both the JSON source and the plain-text fallback failed or were
                // empty.
                var remote = await FetchUpdateInfoAsync();
                if (remote == null)
                {
                    if (showDialogIfUpToDate)
                        ShowUpdateFailedDialog();
                    return;
                }

                // A version that cannot be parsed on either side counts as not newer, so odd
                // remote text never offers an update.
                if (IsNewerVersion(remote.Version, CurrentVersion))
                {
                    // Marshal onto the UI thread via the hidden anchor.
                    // Safe from both background Tasks and the tray thread.
                    var anchor = _uiAnchor;
                    // From a background task the dialog is posted to the UI thread through the
                    // anchor. Without a live anchor it is shown on the calling thread.
                    if (anchor != null && !anchor.IsDisposed && anchor.IsHandleCreated)
                    {
                        try
                        {
                            anchor.BeginInvoke(new Action(() => ShowUpdateAvailableDialog(CurrentVersion, remote)));
                        }
                        catch (InvalidOperationException) { }
                    }
                    else
                        ShowUpdateAvailableDialog(CurrentVersion, remote);
                }
                else if (showDialogIfUpToDate)
                {
                    // Reached only from the manual menu check when the remote version is the same
                    // or older.
                    ShowUpToDateDialog();
                }
            }
            catch
            {
                if (showDialogIfUpToDate)
                    ShowUpdateFailedDialog();
            }
        }

        /// <summary>
        /// Trims whitespace and any leading v or V before parsing: " v1.12.4 " becomes 1.12.4,
        /// while "latest" or a single number like "2" yields null, since Version needs at least
        /// major.minor.
        /// </summary>
        internal static Version? ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return Version.TryParse(value.Trim().TrimStart('v', 'V'), out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Returns true only when both strings parse and the remote is strictly greater; for
        /// example remote 1.13.0 against current 1.12.4 gives true, and 1.12.4 against 1.12.4 gives
        /// false.
        /// </summary>
        private static bool IsNewerVersion(string remote, string current)
        {
            Version? remoteParsed = ParseVersion(remote);
            Version? currentParsed = ParseVersion(current);
            if (remoteParsed == null || currentParsed == null)
                return false;
            return remoteParsed > currentParsed;
        }

        // Result of a successful version lookup
        private class UpdateInfo
        {
            /// <summary>
            /// All three default to empty, so a JSON document missing a field still deserializes;
            /// an empty Version makes FetchUpdateInfoAsync move on to the fallback.
            /// </summary>
            public string Version { get; set; } = "";
            public string Changelog { get; set; } = "";
            /// <summary>
            /// When empty, the update dialog's Download button opens the settings page instead.
            /// </summary>
            public string DownloadUrl { get; set; } = "";
        }

        // Primary metadata source is JSON; the plain text file is a fallback that
        // provides only the version number.
        private static async Task<UpdateInfo?> FetchUpdateInfoAsync()
        {
            try
            {
                // Unix seconds in the query string make each request URL different, so an HTTP
                // cache does not answer with an old version file.
                string cacheBuster = $"?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                string json = await _httpClient.GetStringAsync(VersionCheckUrl + cacheBuster);
                // Case-insensitive matching lets the JSON use "version" or "Version" alike.
                var info = JsonSerializer.Deserialize<UpdateInfo>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info != null && !string.IsNullOrWhiteSpace(info.Version))
                    return info;
            }
            catch { }

            try
            {
                // The whole trimmed body is taken as the version; text that is not a version fails
                // later in IsNewerVersion and is treated as not newer.
                string txt = (await _httpClient.GetStringAsync(FallbackVersionUrl)).Trim();
                if (!string.IsNullOrWhiteSpace(txt))
                    return new UpdateInfo { Version = txt, Changelog = "", DownloadUrl = "" };
            }
            catch { }

            return null;
        }

        // Clean exit — releases the player, Twitch connections, the server, the tray
        // icon and the single-instance mutex, then ends the process.
        private static void ShutdownApplication()
        {
            // Shutdown, Close, handle destruction and Dispose are separate steps, each wrapped, so
            // the player window is gone even if one of them throws.
            try { _youtubePlayer?.Shutdown(); } catch { }
            try { _youtubePlayer?.Close(); } catch { }
            try { _youtubePlayer?.ForceDestroyHandle(); } catch { }
            try { _youtubePlayer?.Dispose(); } catch { }
            _youtubePlayer = null;
            _youtubeBackend = null;
            _songRequestService?.Dispose();
            _songRequestService = null;
            try { _twitchClient?.Dispose(); } catch { }
            _twitchClient = null;
            try { _eventSubClient?.Dispose(); } catch { }
            _eventSubClient = null;
            // Stops the listener and closes all widget clients before the process ends.
            CleanupWebSocketServer();

            try { _uiAnchor?.Dispose(); } catch { }
            _uiAnchor = null;

            // The field is cleared before disposal so UpdateTrayTooltip and ShowTrayBalloon, which
            // read it, find null instead of a disposed icon.
            var tray = _trayIcon;
            _trayIcon = null;
            if (tray != null)
            {
                // Hide the icon before disposing so Windows never keeps showing it
                // at its last known position.
                try { tray.Visible = false; } catch { }
                try { tray.Dispose(); } catch { }
            }

            // Any HTTP call still running on the shared client fails from here on; the process
            // ends a moment later anyway.
            _httpClient.Dispose();

            // ReleaseMutex must run on the owning thread; this runs from a menu click on the UI
            // thread, which is the thread that created the mutex in Main.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();

            // Application.Exit closes the forms and stops the message loop, and Environment.Exit
            // then ends the process even while background tasks such as the watchdog are still
            // running.
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Cancels the accept loop's token, stops and closes the listener, clears both fields, then
        /// closes every client. Safe to call repeatedly because a second run finds null fields.
        /// </summary>
        private static void CleanupWebSocketServer()
        {
            try
            {
                lock (_serverLock)
                {
                    // Cancelling first makes the accept loop's WaitAsync throw
                    // OperationCanceledException, so it exits through its normal break.
                    try { _serverCts?.Cancel(); } catch { }
                    try
                    {
                        if (_httpListener != null)
                        {
                            _httpListener.Stop();
                            _httpListener.Close();
                        }
                    }
                    catch { }
                    _httpListener = null;
                    _serverCts = null;
                }

                // Client closing runs outside _serverLock, like in ChangePort.
                CloseAllClients("Server shutting down");
            }
            catch { }
        }

        private static void UpdateTrayTooltip(string text)
        {
            // Snapshot under no lock — tray icon is only created once in Main and
            // disposed only at exit, so the race window here is negligible
            var tray = _trayIcon;
            if (tray == null)
                return;

            try
            {
                // Text longer than 63 characters is cut to its first 60 plus "...", 63 in all; a
                // 70-character line becomes 60 characters and an ellipsis, and the cut may fall
                // inside a song title.
                tray.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text;
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ====================== Media / Session Handling ======================

        private static void OnSessionsChanged(
            GlobalSystemMediaTransportControlsSessionManager sender,
            SessionsChangedEventArgs args)
        {
            // UpdateCurrentSession already requests a send when a session exists, so this can
            // queue a second read; BroadcastTrackInfo drops it if nothing changed.
            UpdateCurrentSession();
            ForceSendUpdate();
        }

        /// <summary>
        /// Swaps event subscriptions from the old current session to the new one, or clears the
        /// widget when there is none. Does nothing while a YouTube track plays.
        /// </summary>
        private static void UpdateCurrentSession()
        {
            lock (_sessionLock)
            {
                // YouTube owns widget updates while its track plays — don't let a
                // Spotify/other session steal the display.
                if (_youtubeIsPlaying)
                {
                    // The early return keeps the old subscriptions attached; UpdateMediaInfo's own
                    // flag check stops them from touching the widget meanwhile.
                    return;
                }

                if (_currentSession != null)
                {
                    // Detaching before replacing keeps the old session's events from broadcasting
                    // over the new one.
                    _currentSession.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                    _currentSession.PlaybackInfoChanged -= OnPlaybackInfoChanged;
                }

                // Null when the manager is missing or Windows reports no current session.
                _currentSession = _sessionManager?.GetCurrentSession();

                if (_currentSession != null)
                {
                    _currentSession.MediaPropertiesChanged += OnMediaPropertiesChanged;
                    _currentSession.PlaybackInfoChanged += OnPlaybackInfoChanged;
                    // Reads the new session right away instead of waiting for its next property or
                    // playback event.
                    ForceSendUpdate();
                }
                else
                {
                    // Clearing the cache makes the next broadcast pass the repeat check even if it
                    // carries the same track as before.
                    _lastTitle = "";
                    _lastArtist = "";
                    _lastAlbumArtBase64 = null;
                    _lastIsPlaying = false;
                    _currentSongInfo = "No music playing";
                    UpdateTrayTooltip($"Pulse Tunes (Port {_currentPort}) - No active session");
                    // Stored so widgets connecting later also get the cleared state, then sent to
                    // those already connected.
                    _lastMessage = "{}";
                    BroadcastToAll("{}");  // clear the widget
                }
            }
        }

        /// <summary>
        /// WinRT raises these on its own threads. The handler only starts the async read and
        /// returns, so the event source is not held up.
        /// </summary>
        private static void OnMediaPropertiesChanged(
            GlobalSystemMediaTransportControlsSession sender,
            MediaPropertiesChangedEventArgs args)
        {
            // Fire-and-forget to handle async method
            _ = RunMediaUpdateAsync(sender);
        }

        private static void OnPlaybackInfoChanged(
            GlobalSystemMediaTransportControlsSession sender,
            PlaybackInfoChangedEventArgs args)
        {
            // Fire-and-forget to handle async method
            _ = RunMediaUpdateAsync(sender);
        }

        /// <summary>
        /// Wraps UpdateMediaInfo so no exception escapes from the fire-and-forget tasks started by
        /// the event handlers.
        /// </summary>
        private static async Task RunMediaUpdateAsync(GlobalSystemMediaTransportControlsSession session)
        {
            try
            {
                await UpdateMediaInfo(session);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads title, artist, album, playback status and thumbnail from a session and passes them
        /// on to BroadcastTrackInfo. Any failure ends the update with nothing sent.
        /// </summary>
        private static async Task UpdateMediaInfo(GlobalSystemMediaTransportControlsSession session)
        {
            // YouTube owns widget updates while its track plays — don't let a
            // Spotify/other session overwrite the YouTube track info.
            if (_youtubeIsPlaying)
                return;

            try
            {
                // Missing properties become empty strings below, so a session that reports nothing
                // still broadcasts an empty track.
                var mediaProps = await session.TryGetMediaPropertiesAsync();
                var playbackInfo = session.GetPlaybackInfo();

                string title = mediaProps?.Title ?? "";
                string artist = mediaProps?.Artist ?? "";
                string albumTitle = mediaProps?.AlbumTitle ?? "";
                // Only the Playing status counts as playing; Paused, Stopped, Changing and a null
                // playback info all give false.
                bool isPlaying = playbackInfo?.PlaybackStatus ==
                                 GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

                string? albumArtBase64 = null;

                // Album art extraction
                try
                {
                    // A failure anywhere in the thumbnail read leaves the art null, and the track
                    // is still broadcast without it.
                    if (mediaProps?.Thumbnail != null)
                    {
                        using var thumbStream = await mediaProps.Thumbnail.OpenReadAsync();
                        if (thumbStream != null)
                        {
                            using var reader = new Windows.Storage.Streams.DataReader(thumbStream);
                            // Loads the whole thumbnail stream in one call, sized from the
                            // stream's reported length.
                            await reader.LoadAsync((uint)thumbStream.Size);

                            byte[] imageBytes = new byte[thumbStream.Size];
                            reader.ReadBytes(imageBytes);

                            // The raw image bytes are sent as base64 in whatever format the
                            // session gave, without re-encoding.
                            albumArtBase64 = Convert.ToBase64String(imageBytes);
                        }
                    }
                }
                catch
                {
                }

                // Broadcast track info
                BroadcastTrackInfo(title, artist, albumTitle, isPlaying, albumArtBase64);
            }
            catch (Exception)
            {
            }
        }

        // Shared broadcast logic
        private static void BroadcastTrackInfo(string title, string artist, string albumTitle, bool isPlaying, string? albumArtBase64)
        {
            // Turns one track state into a widget message. Drops exact repeats, notifies the song
            // request service when title or artist changed, caches the message for newcomers, then
            // sends it to all clients.
            SongRequestService? serviceSnapshot;
            string messageSnapshot;

            lock (_stateLock)
            {
                // Title, artist, art and playing flag must all match for a drop. The album is not
                // compared, so an album change alone is never sent.
                if (title == _lastTitle && artist == _lastArtist &&
                    albumArtBase64 == _lastAlbumArtBase64 && isPlaying == _lastIsPlaying)
                    return;

                // Only title or artist count as a new track; a pause changes isPlaying, passes the
                // repeat check and is sent, but does not notify the service.
                bool trackChanged = title != _lastTitle || artist != _lastArtist;

                _lastTitle = title;
                _lastArtist = artist;
                _lastAlbumArtBase64 = albumArtBase64;
                _lastIsPlaying = isPlaying;

                // Empty titles are not reported to the service, so a cleared or blank session does
                // not advance the request queue.
                if (trackChanged && !string.IsNullOrWhiteSpace(title))
                {
                    serviceSnapshot = _songRequestService;
                    if (serviceSnapshot != null)
                        _ = Task.Run(() => serviceSnapshot.OnTrackChanged(title, artist));
                }

                _currentSongInfo = $"{artist} - {title}";
                // The message keys are title, artist, album, isPlaying and albumArt, with albumArt
                // null when there is no art; the widget reads this shape.
                messageSnapshot = JsonSerializer.Serialize(new
                {
                    title,
                    artist,
                    album = albumTitle,
                    isPlaying,
                    albumArt = albumArtBase64
                });
                _lastMessage = messageSnapshot;
            }

            // Sent after the lock is released, so the repeat check for the next update is not held
            // up by sending.
            BroadcastToAll(messageSnapshot);
            // The tooltip joins port and track with a line break; long text is cut by
            // UpdateTrayTooltip.
            UpdateTrayTooltip($"Pulse Tunes (Port {_currentPort})\n{artist} - {title}");
        }

        // Force send current state
        private static void ForceSendUpdate()
        {
            // Does its work on the thread pool, so callers on the UI thread or WinRT event threads
            // return at once.
            _ = Task.Run(async () =>
            {
                try
                {
                    // YouTube owns widget updates while its track plays — don't let
                    // a stray Spotify/other session update overwrite the YouTube track.
                    if (_youtubeIsPlaying)
                        return;

                    // Reads the field once without a lock; a session swapped in right after is
                    // left to its own update.
                    var session = _currentSession;
                    if (session != null)
                        await UpdateMediaInfo(session);
                }
                catch (Exception)
                {
                }
            });
        }

        // ====================== WebSocket Server ======================

        private static bool StartWebSocketServer()
        {
            string? error = null;
            bool started = false;

            lock (_serverLock)
            {
                // Already serving? Do nothing — restarting would orphan the accept loop
                if (_httpListener != null && _httpListener.IsListening)
                    return true;

                // On success the new listener gets a fresh cancellation source, and its accept
                // loop runs on the thread pool with that token.
                if (StartListenerOn(_currentPort, out var listener, out error) && listener != null)
                {
                    _httpListener = listener;
                    _serverCts = new CancellationTokenSource();
                    var token = _serverCts.Token;
                    _ = Task.Run(() => AcceptLoopAsync(listener, token));
                    started = true;
                }
                else
                {
                    // Leave _httpListener stopped; caller can retry after the user picks another port
                    _httpListener = null;
                }
            }

            // The dialog is shown after the lock is released, like in ChangePort.
            if (!started && error != null)
                ShowPortErrorDialog(error);

            return started;
        }

        /// <summary>
        /// Accepts connections one at a time until its token is cancelled or its listener stops.
        /// Each listener has its own loop and token, so ChangePort can end one without touching the
        /// other.
        /// </summary>
        private static async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext? context = null;
                try
                {
                    // WaitAsync lets cancellation break a pending GetContextAsync, which itself
                    // takes no token.
                    context = await listener.GetContextAsync().WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    break; // listener closed
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other errors wait 250 milliseconds and try again; a cancel during the wait
                    // ends the loop.
                    try { await Task.Delay(250, token).ConfigureAwait(false); } catch { break; }
                    continue;
                }

                try
                {
                    // Awaited before the next accept, and it returns once the first message is
                    // sent. A new client that never reads can hold the next accept for up to
                    // SendToClientAsync's five-second timeout.
                    await HandleHttpContextAsync(context!, token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // If handling fails, the request gets a 500 where the response can still be
                    // written; the loop goes on either way.
                    try { context!.Response.StatusCode = 500; context.Response.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Upgrades a WebSocket request into a tracked client, sends it the current state, then
        /// starts its receive loop. Plain HTTP requests get 400 and are closed.
        /// </summary>
        private static async Task HandleHttpContextAsync(HttpListenerContext context, CancellationToken token)
        {
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            // No subprotocol is negotiated; any WebSocket client is accepted.
            var wsContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);

            var client = new OverlayClient(wsContext.WebSocket);
            // The client is added before the first message, so a broadcast racing it also reaches
            // this client; the per-client send gate keeps the two sends from overlapping.
            lock (_clientsLock)
            {
                _connectedClients.Add(client);
            }

            if (_youtubeIsPlaying)
            {
                // During YouTube playback the first message is built from the cached fields, with
                // an empty album.
                var welcome = JsonSerializer.Serialize(new
                {
                    title = _lastTitle,
                    artist = _lastArtist,
                    album = "",
                    isPlaying = _lastIsPlaying,
                    albumArt = _lastAlbumArtBase64
                });
                await SendToClientAsync(client, Encoding.UTF8.GetBytes(welcome)).ConfigureAwait(false);
            }
            else
            {
                // BroadcastTrackInfo drops an unchanged track, so the new client gets the last
                // message itself; ForceSendUpdate then catches a change it has not seen yet.
                await SendToClientAsync(client, Encoding.UTF8.GetBytes(_lastMessage)).ConfigureAwait(false);
                ForceSendUpdate();
            }

            // The receive loop runs detached, so the accept loop can go on to the next connection.
            _ = HandleClient(client, token);
        }

        /// <summary>
        /// Reads and throws away incoming frames only to notice when the widget leaves. The loop
        /// ends on a close frame, a receive error or the server token being cancelled.
        /// </summary>
        private static async Task HandleClient(OverlayClient client, CancellationToken token)
        {
            // The 1024-byte buffer is reused for every frame, since no incoming data is kept.
            var buffer = new byte[1024];

            try
            {
                var socket = client.Socket;
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                }
            }
            catch { }
            finally
            {
                // Always removes and disposes, however the loop ended. After CloseAllClients
                // the removal finds nothing.
                lock (_clientsLock)
                {
                    _connectedClients.Remove(client);
                }

                try { client.Socket.Dispose(); } catch { }
                try { client.SendLock.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Encodes the message once and sends the same bytes to a copy of the client list, so
        /// clients joining or leaving during the send do not disturb the loop.
        /// </summary>
        private static void BroadcastToAll(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);

            List<OverlayClient> targets;
            lock (_clientsLock)
            {
                targets = new List<OverlayClient>(_connectedClients);
            }

            foreach (var client in targets)
            {
                // Fire-and-forget per client so one stalled socket can't block the rest
                _ = SendToClientAsync(client, bytes);
            }
        }

        // Per-client send gate: WebSocket only allows ONE outstanding SendAsync.
        private sealed class OverlayClient
        {
            /// <summary>
            /// Owned by this wrapper once added to the list; HandleClient or CloseClientAsync
            /// disposes it.
            /// </summary>
            public WebSocket Socket { get; }
            /// <summary>
            /// Created with count one, so only one SendAsync per socket can be in flight; later
            /// sends wait their turn.
            /// </summary>
            public SemaphoreSlim SendLock { get; } = new(1, 1);

            public OverlayClient(WebSocket socket)
            {
                Socket = socket;
            }
        }

        // Entry in the Channel Points reward dropdown
        private class RewardItem
        {
            /// <summary>
            /// The reward id saved as _twitchRewardId when this entry is picked.
            /// </summary>
            public string Id { get; set; } = "";
            /// <summary>
            /// Shown in the reward list because the combo box's DisplayMember is set to "Title".
            /// </summary>
            public string Title { get; set; } = "";
        }

        /// <summary>
        /// Sends one text frame to one client behind its send gate. Every failure is swallowed, so
        /// callers never wait on or see a broken client.
        /// </summary>
        private static async Task SendToClientAsync(OverlayClient client, byte[] bytes)
        {
            try
            {
                // No timeout on the wait itself; a send queues behind the previous one. A disposed
                // semaphore throws, and the method returns.
                await client.SendLock.WaitAsync().ConfigureAwait(false);
            }
            catch
            {
                return; // disposed / cancelled
            }

            try
            {
                // A closing or closed socket is skipped instead of sent to.
                if (client.Socket.State != WebSocketState.Open)
                    return;

                // Each send is cut off after five seconds, so a stalled widget holds its gate for
                // at most that long.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await client.Socket.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    cancellationToken: timeout.Token).ConfigureAwait(false);
            }
            catch
            {
                // Dead / slow clients are dropped from the list by HandleClient or
                // keep receiving harmlessly — never block the caller.
            }
            finally
            {
                // Release can throw if the client was disposed meanwhile; that is ignored.
                try { client.SendLock.Release(); } catch { }
            }
        }

        // ====================== Tray Menu ======================

        private static void ShowTwitchDialog()
        {
            // A modal dialog laid out with fixed coordinates. Its handlers change the static
            // Twitch settings directly and mostly save them at once, so closing the dialog undoes
            // nothing.
            using var dialog = new Form
            {
                Text = "Twitch",
                Width = 620,
                Height = 1005,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var title = new System.Windows.Forms.Label
            {
                Text = "🟣 Twitch",
                Location = new Point(30, 20),
                Size = new Size(560, 32),
                Font = new Font("Segoe UI", 16, FontStyle.Bold)
            };
            // One-time app-registration walkthrough (the part that's impossible to guess)
            var setupBox = new System.Windows.Forms.Panel
            {
                Location = new Point(30, 56),
                Size = new Size(560, 190),
                BackColor = Color.FromArgb(24, 24, 32)
            };
            var setupTitle = new System.Windows.Forms.Label
            {
                Text = "📋 Setup — one app, two links",
                Location = new Point(12, 9),
                AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(185, 150, 255)
            };
            // The steps text names the redirect port 8889, which has to match TwitchOAuthPort.
            var setupSteps = new System.Windows.Forms.Label
            {
                Text =
                "1.  Open dev.twitch.tv/console/apps — log in with the BROADCASTER account (your main channel).\n" +
                "2.  Register Your Application → Name: anything unique.\n" +
                "3.  OAuth Redirect URL → http://localhost:8889/callback (copy exactly; no trailing slash; port 8889).\n" +
                "4.  Category → any that fits (e.g. Application Integration); no effect on how the app works.\n" +
                "5.  Client Type → CONFIDENTIAL: Public apps have no Client Secret, and Pulse Tunes needs it to link.\n" +
                "6.  Create the app (solve the CAPTCHA) → Manage the app → copy the Client ID.\n" +
                "7.  New Secret → copy the Client Secret at once; Twitch shows it only once. Lost it? New Secret again — the old one stops working and linked accounts must be re-linked.\n" +
                "8.  Link both accounts with the SAME Client ID and Secret. Broadcaster = main channel (Channel Points). Bot = the account that talks in chat; only need !sr? Link just the Bot.",
                Location = new Point(12, 31),
                Size = new Size(536, 155),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(190, 190, 200)
            };
            setupBox.Controls.Add(setupTitle);
            setupBox.Controls.Add(setupSteps);

            var channelLabel = new System.Windows.Forms.Label
            {
                Text = "Your channel name (without #):",
                Location = new Point(30, 257),
                Size = new Size(240, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var channelBox = new System.Windows.Forms.TextBox
            {
                Text = _twitchChannel,
                Location = new Point(30, 277),
                Width = 240,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10)
            };

            var botLabel = new System.Windows.Forms.Label
            {
                Text = "Bot username (account that talks in chat):",
                Location = new Point(290, 257),
                Size = new Size(300, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var botBox = new System.Windows.Forms.TextBox
            {
                Text = _twitchBot,
                Location = new Point(290, 277),
                Width = 300,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10)
            };

            // Twitch /token endpoint needs Client ID + Secret even for Authorization Code flow
            var clientIdLabel = new System.Windows.Forms.Label
            {
                Text = "Twitch Client ID (shared between accounts):",
                Location = new Point(30, 315),
                Size = new Size(400, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // Prefills the client id from the stored bot record, else the broadcaster record,
            // since both links share one app.
            var clientIdBox = new System.Windows.Forms.TextBox
            {
                Text = TwitchTokenStore.Load("bot")?.ClientId ?? TwitchTokenStore.Load("broadcaster")?.ClientId ?? "",
                Location = new Point(30, 335),
                Width = 200,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10)
            };
            var consoleBtn = new System.Windows.Forms.Button
            {
                Text = "Developer Console",
                Location = new Point(240, 334),
                Width = 160,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9)
            };
            consoleBtn.FlatAppearance.BorderSize = 0;
            consoleBtn.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://dev.twitch.tv/console/apps",
                    UseShellExecute = true
                });
            };
            var clientSecretLabel = new System.Windows.Forms.Label
            {
                Text = "Twitch Client Secret (shared between accounts):",
                Location = new Point(30, 370),
                Size = new Size(400, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // Show a mask placeholder if a secret is already saved
            string existingSecret = TwitchTokenStore.Load("bot")?.ClientSecret ?? TwitchTokenStore.Load("broadcaster")?.ClientSecret ?? "";
            // The mask text starts with '•', which LinkTwitchAccountAsync detects to use the saved
            // secret instead of the typed text.
            var clientSecretBox = new System.Windows.Forms.TextBox
            {
                Text = existingSecret.Length > 0 ? "••••••••••••••••••••" : "",
                Location = new Point(30, 390),
                Width = 370,
                UseSystemPasswordChar = true,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10)
            };

            var botStatusLabel = new System.Windows.Forms.Label
            {
                Text = TwitchTokenStore.HasRole("bot") ? "✅ Bot: " + TwitchTokenStore.Load("bot")!.Login : "⚠️ Bot: not linked",
                Location = new Point(30, 430),
                Size = new Size(280, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = TwitchTokenStore.HasRole("bot") ? Color.FromArgb(100, 220, 120) : Color.FromArgb(220, 180, 100)
            };
            var linkBotBtn = new System.Windows.Forms.Button
            {
                Text = "Link Bot",
                Location = new Point(30, 455),
                Width = 130,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(145, 70, 255),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            linkBotBtn.FlatAppearance.BorderSize = 0;
            var unlinkBotBtn = new System.Windows.Forms.Button
            {
                Text = "Unlink",
                Location = new Point(170, 455),
                Width = 90,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 30, 35),
                ForeColor = Color.FromArgb(255, 180, 180),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9)
            };
            unlinkBotBtn.FlatAppearance.BorderSize = 0;

            var bcastStatusLabel = new System.Windows.Forms.Label
            {
                Text = TwitchTokenStore.HasRole("broadcaster") ? "✅ Broadcaster: " + TwitchTokenStore.Load("broadcaster")!.Login : "⚠️ Broadcaster: not linked",
                Location = new Point(30, 497),
                Size = new Size(400, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = TwitchTokenStore.HasRole("broadcaster") ? Color.FromArgb(100, 220, 120) : Color.FromArgb(220, 180, 100)
            };
            var linkBroadcasterBtn = new System.Windows.Forms.Button
            {
                Text = "Link Broadcaster",
                Location = new Point(30, 522),
                Width = 160,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(145, 70, 255),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            linkBroadcasterBtn.FlatAppearance.BorderSize = 0;
            var unlinkBroadcasterBtn = new System.Windows.Forms.Button
            {
                Text = "Unlink",
                Location = new Point(200, 522),
                Width = 90,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 30, 35),
                ForeColor = Color.FromArgb(255, 180, 180),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9)
            };
            unlinkBroadcasterBtn.FlatAppearance.BorderSize = 0;

            // The same id and secret boxes serve both roles, so the bot and the broadcaster link
            // with one Twitch app.
            linkBotBtn.Click += async (s, e) => await LinkTwitchAccountAsync("bot", clientIdBox, clientSecretBox, linkBotBtn, botStatusLabel);
            // Unlinking the bot deletes its stored link and cached token and tears down the chat
            // client and request service; a running EventSub client is left alone.
            unlinkBotBtn.Click += (s, e) =>
            {
                TwitchTokenStore.DeleteRole("bot");
                TwitchTokenCache.Clear("bot");
                try { _songRequestService?.Dispose(); } catch { }
                _songRequestService = null;
                try { _twitchClient?.Dispose(); } catch { }
                _twitchClient = null;
                botStatusLabel.Text = "⚠️ Bot: not linked";
                botStatusLabel.ForeColor = Color.FromArgb(220, 180, 100);
            };

            linkBroadcasterBtn.Click += async (s, e) => await LinkTwitchAccountAsync("broadcaster", clientIdBox, clientSecretBox, linkBroadcasterBtn, bcastStatusLabel);
            // Unlinking the broadcaster stops EventSub and clears its error text, while chat
            // requests keep running.
            unlinkBroadcasterBtn.Click += (s, e) =>
            {
                TwitchTokenStore.DeleteRole("broadcaster");
                TwitchTokenCache.Clear("broadcaster");
                try { _eventSubClient?.Dispose(); } catch { }
                _eventSubClient = null;
                _lastEventSubError = "";
                bcastStatusLabel.Text = "⚠️ Broadcaster: not linked";
                bcastStatusLabel.ForeColor = Color.FromArgb(220, 180, 100);
            };

            var cooldownLabel = new System.Windows.Forms.Label
            {
                Text = "Cooldown (seconds):",
                Location = new Point(30, 570),
                Size = new Size(200, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            // NumericUpDown limits input to 0 through 3600 seconds.
            var cooldownBox = new System.Windows.Forms.NumericUpDown
            {
                Minimum = 0,
                Maximum = 3600,
                Value = _twitchCooldown,
                Location = new Point(30, 590),
                Width = 100,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10)
            };

            var queueLabel = new System.Windows.Forms.Label
            {
                Text = "Max queue length:",
                Location = new Point(260, 570),
                Size = new Size(200, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var queueBox = new System.Windows.Forms.NumericUpDown
            {
                Minimum = 1,
                Maximum = 100,
                Value = _twitchMaxQueue,
                Location = new Point(260, 590),
                Width = 100,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10)
            };

            var applyBtn = new System.Windows.Forms.Button
            {
                Text = "Apply",
                Location = new Point(382, 589),
                Width = 128,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            applyBtn.FlatAppearance.BorderSize = 0;

            applyBtn.Click += (s, e) =>
            {
                // Apply saves at once and, when a service exists, reconfigures it live; otherwise
                // the values are used at the next connect.
                _twitchCooldown = (int)cooldownBox.Value;
                _twitchMaxQueue = (int)queueBox.Value;
                SaveConfig();
                _songRequestService?.Configure(_twitchCooldown, _twitchMaxQueue);
                ShowTrayBalloon("Song request settings applied",
                    $"Cooldown {_twitchCooldown}s · max queue {_twitchMaxQueue}" +
                    (_songRequestService != null ? " — live now." : " — used on the next connect."),
                    System.Windows.Forms.ToolTipIcon.Info);
            };

            var enabledCheckbox = new System.Windows.Forms.CheckBox
            {
                Text = "Enable chat !sr song requests",
                Checked = _twitchEnabled,
                Location = new Point(30, 625),
                Size = new Size(400, 22),
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White
            };
            var enabledNote = new System.Windows.Forms.Label
            {
                Text = "Takes effect immediately — no need to reconnect.",
                Location = new Point(50, 647),
                Size = new Size(500, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            // Toggles requests on the live service without reconnecting, and saves the flag at
            // once.
            enabledCheckbox.CheckedChanged += (s, e) =>
            {
                _twitchEnabled = enabledCheckbox.Checked;
                SaveConfig();
                if (_songRequestService != null)
                    _songRequestService.Enabled = _twitchEnabled;
            };

            // Channel Points redemptions
            var redemptionsCheckbox = new System.Windows.Forms.CheckBox
            {
                Text = "Enable Channel Point Redemptions",
                Checked = _twitchRedemptionsEnabled,
                Location = new Point(30, 675),
                Size = new Size(400, 22),
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White
            };
            var redemptionsNote = new System.Windows.Forms.Label
            {
                Text = "Viewers redeem a reward and type a song name — it gets queued automatically.",
                Location = new Point(50, 697),
                Size = new Size(500, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            // Changes the filter on a running EventSub client. When none exists, turning the box
            // on starts a reconnect, which sets one up only if chat is connected and a broadcaster
            // is linked.
            redemptionsCheckbox.CheckedChanged += (s, e) =>
            {
                _twitchRedemptionsEnabled = redemptionsCheckbox.Checked;
                SaveConfig();
                _eventSubClient?.UpdateFilters(_twitchRewardId, _twitchRedemptionsEnabled);

                // When turning on, reconnect to set up EventSub subscription
                if (_twitchRedemptionsEnabled && _eventSubClient == null)
                    _ = ReconnectForRedemptionsAsync();
            };

            // Reward dropdown — fetched from broadcaster account via Helix API
            var rewardLabel = new System.Windows.Forms.Label
            {
                Text = "Select your Song Request reward:",
                Location = new Point(30, 725),
                Size = new Size(500, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var rewardComboBox = new System.Windows.Forms.ComboBox
            {
                Location = new Point(30, 745),
                Width = 350,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10)
            };
            var loadRewardsBtn = new System.Windows.Forms.Button
            {
                Text = "Load Rewards",
                Location = new Point(390, 744),
                Width = 130,
                Height = 27,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9)
            };
            loadRewardsBtn.FlatAppearance.BorderSize = 0;

            var rewardHint = new System.Windows.Forms.Label
            {
                Text = "Tip: in your Twitch Dashboard, enable \"Require Viewer to Enter Text\" on the reward.",
                Location = new Point(50, 775),
                Size = new Size(500, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130)
            };

            // Loads rewards in order: broadcaster link, token, channel typed in the box (not the
            // saved one), broadcaster id, reward list. Each failure shows its own message and
            // stops.
            loadRewardsBtn.Click += async (s, e) =>
            {
                var bcastCreds = TwitchTokenStore.Load("broadcaster");
                if (bcastCreds == null)
                {
                    System.Windows.Forms.MessageBox.Show("Link Broadcaster first.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string? token = await TwitchTokenCache.GetAsync("broadcaster", bcastCreds.ClientId, bcastCreds.ClientSecret);
                if (token == null)
                {
                    System.Windows.Forms.MessageBox.Show("Could not get broadcaster token. Try re-linking.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Trims whitespace and any leading '#', so " #mychannel" becomes "mychannel".
                string channel = channelBox.Text.Trim().TrimStart('#');
                if (string.IsNullOrWhiteSpace(channel))
                {
                    System.Windows.Forms.MessageBox.Show("Enter a channel name first.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The button is disabled while loading and restored in the finally, even on the
                // early returns inside the try.
                loadRewardsBtn.Enabled = false;
                loadRewardsBtn.Text = "Loading…";
                try
                {
                    string? bcastId = await GetBroadcasterUserIdAsync(bcastCreds.ClientId, token, channel);
                    if (bcastId == null)
                    {
                        System.Windows.Forms.MessageBox.Show("Could not find that channel.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    var rewards = await GetCustomRewardsAsync(bcastCreds.ClientId, token, bcastId);
                    if (rewards == null)
                    {
                        System.Windows.Forms.MessageBox.Show("Could not load rewards.\n\nMake sure the Broadcaster account is linked (not the Bot).", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    rewardComboBox.Items.Clear();
                    foreach (var r in rewards)
                    {
                        rewardComboBox.Items.Add(new RewardItem { Id = r.Id, Title = r.Title });
                    }
                    rewardComboBox.DisplayMember = "Title";
                    // Select the currently saved one
                    foreach (RewardItem item in rewardComboBox.Items)
                    {
                        // Setting SelectedItem fires SelectedIndexChanged, which saves the same
                        // reward id again.
                        if (item.Id == _twitchRewardId)
                        {
                            rewardComboBox.SelectedItem = item;
                            break;
                        }
                    }
                    if (rewardComboBox.Items.Count == 0)
                    {
                        System.Windows.Forms.MessageBox.Show("No custom rewards found on this channel.\n\nCreate one in your Twitch Creator Dashboard first.", "No rewards", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                finally
                {
                    loadRewardsBtn.Enabled = true;
                    loadRewardsBtn.Text = "Load Rewards";
                }
            };
            // Picking a reward saves it at once and updates the running EventSub filter without
            // reconnecting.
            rewardComboBox.SelectedIndexChanged += (s, e) =>
            {
                if (rewardComboBox.SelectedItem is RewardItem item)
                {
                    _twitchRewardId = item.Id;
                    SaveConfig();
                    _eventSubClient?.UpdateFilters(_twitchRewardId, _twitchRedemptionsEnabled);
                }
            };

            // EventSub error label (shown under redemptions checkbox)
            var eventSubErrorLabel = new System.Windows.Forms.Label
            {
                Text = "",
                Location = new Point(30, 800),
                Size = new Size(560, 32),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(255, 150, 150)
            };

            // The status lines show the state when the dialog opened; only Connect and Disconnect
            // refresh them.
            var eventSubStatusLabel = new System.Windows.Forms.Label
            {
                Text = (_eventSubClient?.IsConnected ?? false) ? "Redemptions: ✅ Connected" :
                       _twitchRedemptionsEnabled ? "Redemptions: ⚠️ Disconnected" : "Redemptions: ⚠️ Disabled",
                Location = new Point(30, 835),
                Size = new Size(560, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = (_eventSubClient?.IsConnected ?? false) ? Color.FromArgb(100, 220, 120) : Color.FromArgb(220, 180, 100)
            };

            var statusLabel = new System.Windows.Forms.Label
            {
                Text = (_twitchClient?.IsConnected ?? false) ? "✅ Chat connected (as " + _twitchBot + ")" : "⚠️ Chat not connected",
                Location = new Point(30, 860),
                Size = new Size(560, 20),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = (_twitchClient?.IsConnected ?? false) ? Color.FromArgb(100, 220, 120) : Color.FromArgb(220, 180, 100)
            };

            var connectBtn = new System.Windows.Forms.Button
            {
                Text = "Connect",
                Location = new Point(30, 890),
                Width = 180,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            connectBtn.FlatAppearance.BorderSize = 0;
            // Validates the inputs, saves them, connects, then reports chat and redemption status.
            // The Connect button is disabled while the connect runs.
            connectBtn.Click += async (s, e) =>
            {
                string channel = channelBox.Text.Trim().TrimStart('#');
                string bot = botBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(bot))
                {
                    System.Windows.Forms.MessageBox.Show("Fill in channel and bot name.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!TwitchTokenStore.HasRole("bot"))
                {
                    System.Windows.Forms.MessageBox.Show("Link the Bot account first.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A broadcaster link is demanded only when redemptions are on; chat requests need
                // only the bot.
                if (_twitchRedemptionsEnabled && !TwitchTokenStore.HasRole("broadcaster"))
                {
                    System.Windows.Forms.MessageBox.Show("Link the Broadcaster account first (required for redemptions).", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The settings are saved before connecting and kept even if the connect fails.
                _twitchChannel = channel;
                _twitchBot = bot;
                _twitchCooldown = (int)cooldownBox.Value;
                _twitchMaxQueue = (int)queueBox.Value;
                SaveConfig();

                connectBtn.Enabled = false;
                connectBtn.Text = "Connecting…";
                bool ok = await ConnectTwitchAsync(bot, channel);
                connectBtn.Enabled = true;
                connectBtn.Text = "Connect";

                if (ok)
                {
                    statusLabel.Text = "✅ Chat connected (as " + bot + ")";
                    statusLabel.ForeColor = Color.FromArgb(100, 220, 120);

                    // Give the EventSub handshake a moment before reading its state
                    await Task.Delay(2000);

                    if (_eventSubClient?.IsConnected ?? false)
                    {
                        eventSubStatusLabel.Text = "Redemptions: ✅ Connected";
                        eventSubStatusLabel.ForeColor = Color.FromArgb(100, 220, 120);
                        eventSubErrorLabel.Text = "";
                    }
                    else if (_twitchRedemptionsEnabled)
                    {
                        eventSubStatusLabel.Text = "Redemptions: ⚠️ Disconnected";
                        eventSubStatusLabel.ForeColor = Color.FromArgb(220, 180, 100);
                        // Falls back to a generic hint when no error text was recorded.
                        eventSubErrorLabel.Text = !string.IsNullOrEmpty(_lastEventSubError) ? _lastEventSubError : "EventSub did not connect. Check the error above or your Twitch link.";
                    }
                    else
                    {
                        eventSubStatusLabel.Text = "Redemptions: ⚠️ Disabled";
                        eventSubStatusLabel.ForeColor = Color.FromArgb(220, 180, 100);
                        eventSubErrorLabel.Text = "";
                    }
                }
                else
                {
                    statusLabel.Text = "⚠️ Chat not connected";
                    statusLabel.ForeColor = Color.FromArgb(220, 180, 100);
                    System.Windows.Forms.MessageBox.Show("Could not connect. Check channel, bot, and Twitch link.", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            var disconnectBtn = new System.Windows.Forms.Button
            {
                Text = "Disconnect",
                Location = new Point(230, 890),
                Width = 180,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 30, 35),
                ForeColor = Color.FromArgb(255, 180, 180),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10)
            };
            disconnectBtn.FlatAppearance.BorderSize = 0;
            // Disconnects chat without disposing the client; the service and EventSub client are
            // disposed and their fields cleared.
            disconnectBtn.Click += (s, e) =>
            {
                _twitchClient?.Disconnect();
                _songRequestService?.Dispose();
                _songRequestService = null;
                _eventSubClient?.Dispose();
                _eventSubClient = null;
                statusLabel.Text = "⚠️ Chat not connected";
                statusLabel.ForeColor = Color.FromArgb(220, 180, 100);
                eventSubStatusLabel.Text = "Redemptions: ⚠️ Disconnected";
                eventSubStatusLabel.ForeColor = Color.FromArgb(220, 180, 100);
                eventSubErrorLabel.Text = "";
            };

            var closeBtn = new System.Windows.Forms.Button
            {
                Text = "Close",
                Location = new Point(430, 890),
                Width = 160,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10)
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += (s, e) => dialog.Close();

            dialog.Controls.Add(title);
            dialog.Controls.Add(setupBox);
            dialog.Controls.Add(channelLabel);
            dialog.Controls.Add(channelBox);
            dialog.Controls.Add(botLabel);
            dialog.Controls.Add(botBox);
            dialog.Controls.Add(clientIdLabel);
            dialog.Controls.Add(clientIdBox);
            dialog.Controls.Add(consoleBtn);
            dialog.Controls.Add(clientSecretLabel);
            dialog.Controls.Add(clientSecretBox);
            dialog.Controls.Add(botStatusLabel);
            dialog.Controls.Add(linkBotBtn);
            dialog.Controls.Add(unlinkBotBtn);
            dialog.Controls.Add(bcastStatusLabel);
            dialog.Controls.Add(linkBroadcasterBtn);
            dialog.Controls.Add(unlinkBroadcasterBtn);
            dialog.Controls.Add(cooldownLabel);
            dialog.Controls.Add(cooldownBox);
            dialog.Controls.Add(queueLabel);
            dialog.Controls.Add(queueBox);
            dialog.Controls.Add(applyBtn);
            dialog.Controls.Add(enabledCheckbox);
            dialog.Controls.Add(enabledNote);
            dialog.Controls.Add(redemptionsCheckbox);
            dialog.Controls.Add(redemptionsNote);
            dialog.Controls.Add(rewardLabel);
            dialog.Controls.Add(rewardComboBox);
            dialog.Controls.Add(loadRewardsBtn);
            dialog.Controls.Add(rewardHint);
            dialog.Controls.Add(eventSubErrorLabel);
            dialog.Controls.Add(eventSubStatusLabel);
            dialog.Controls.Add(statusLabel);
            dialog.Controls.Add(connectBtn);
            dialog.Controls.Add(disconnectBtn);
            dialog.Controls.Add(closeBtn);

            // ShowDialog runs a nested message loop, so the tray and the BeginInvoke calls posted
            // through the anchor still run while the dialog is open.
            dialog.ShowDialog();
        }

        // Small self-clearing toast anchored to the tray icon — used for confirmations
        // that don't need a modal the user has to dismiss.
        private static void ShowTrayBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            var tray = _trayIcon;
            if (tray == null)
                return;

            try
            {
                tray.BalloonTipTitle = title.Length > 63 ? title.Substring(0, 60) + "..." : title;
                tray.BalloonTipText = text.Length > 255 ? text.Substring(0, 252) + "..." : text;
                tray.BalloonTipIcon = icon;
                tray.ShowBalloonTip(5000);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs the browser OAuth flow for one role, finds the account's login name, then stores
        /// the refresh token with the app credentials. The button is disabled until it finishes.
        /// </summary>
        private static async Task LinkTwitchAccountAsync(string role, TextBox clientIdBox, TextBox clientSecretBox,
            System.Windows.Forms.Button button, System.Windows.Forms.Label statusLabel)
        {
            string cid = clientIdBox.Text.Trim();
            string secret = clientSecretBox.Text.Trim();

            // Masked placeholder — fall back to saved secret
            if (secret.StartsWith("•"))
            {
                // The masked secret is replaced by the one already stored: this role's first, then
                // the bot's, then the broadcaster's, else empty, which fails the check below.
                secret = TwitchTokenStore.Load(role)?.ClientSecret
                      ?? TwitchTokenStore.Load("bot")?.ClientSecret
                      ?? TwitchTokenStore.Load("broadcaster")?.ClientSecret
                      ?? "";
            }

            if (string.IsNullOrWhiteSpace(cid) || string.IsNullOrWhiteSpace(secret))
            {
                System.Windows.Forms.MessageBox.Show("Enter Client ID and Secret.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The role name is shown in capitals so the user knows which Twitch account to log in
            // with in the browser.
            string roleDisplay = role == "bot" ? "BOT" : "BROADCASTER";
            System.Windows.Forms.MessageBox.Show(
                $"A browser window will open.\n\n" +
                $"Log in with your {roleDisplay} account when prompted.\n\n" +
                (role == "bot" ? "This is the account that will send chat messages." :
                                "This is your main channel account (needed for Channel Points)."),
                "Before you continue", MessageBoxButtons.OK, MessageBoxIcon.Information);

            button.Enabled = false;
            string oldText = button.Text;
            button.Text = "Waiting…";

            try
            {
                // Starts the loopback OAuth flow on TwitchOAuthPort and returns a refresh token,
                // or null with an error text.
                var (refresh, error) = await TwitchAuth.AuthorizeAsync(cid, secret, TwitchOAuthPort);
                if (refresh == null)
                {
                    System.Windows.Forms.MessageBox.Show("Twitch linking failed:\n" + error, "Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                await TwitchTokenCache.GetAsync(role, cid, secret);
                // A fresh access token is needed to look up the login. If either step fails, the
                // stored account name is the role itself, such as "bot".
                var (refreshed, _) = await TwitchAuth.RefreshAsync(cid, secret, refresh);
                string? login = null;
                if (refreshed != null)
                    login = await TwitchAuth.GetLoginAsync(cid, refreshed);
                string accountName = login ?? role;

                TwitchTokenStore.Save(role, accountName, refresh, cid, secret);
                // The cache is cleared after saving so the next token request uses the new refresh
                // token.
                TwitchTokenCache.Clear(role);

                statusLabel.Text = "✅ " + roleDisplay + ": " + accountName;
                statusLabel.ForeColor = Color.FromArgb(100, 220, 120);
                System.Windows.Forms.MessageBox.Show(roleDisplay + " linked as '" + accountName + "'!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The button comes back with its old text on every path, including the early
                // return after a failed authorization.
                button.Enabled = true;
                button.Text = oldText;
            }
        }

        /// <summary>
        /// A modal dialog for the request backend and the Spotify link. Backend changes are saved
        /// at once and reapplied to a live Twitch connection.
        /// </summary>
        private static void ShowMusicSourceDialog()
        {
            string redirectUri = $"http://127.0.0.1:{SpotifyOAuthPort}/callback";

            using var dialog = new Form
            {
                Text = "Music Source",
                Width = 580,
                Height = 820,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var title = new System.Windows.Forms.Label
            {
                Text = "🎵 Music Source",
                Location = new Point(30, 20),
                Size = new Size(520, 32),
                Font = new Font("Segoe UI", 16, FontStyle.Bold)
            };

            var modeLabel = new System.Windows.Forms.Label
            {
                Text = "Where should requested songs play?",
                Location = new Point(30, 62),
                Size = new Size(520, 20),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            // Any stored backend other than "youtube" checks Spotify, matching how
            // ConnectTwitchAsync reads the field.
            var spotifyRadio = new System.Windows.Forms.RadioButton
            {
                Text = "Spotify  (Premium required for queueing)",
                Location = new Point(30, 90),
                Size = new Size(520, 24),
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White,
                Checked = _audioBackend != "youtube"
            };
            var youtubeRadio = new System.Windows.Forms.RadioButton
            {
                Text = "YouTube  (plays inside Pulse Tunes)",
                Location = new Point(30, 118),
                Size = new Size(520, 24),
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.White,
                Checked = _audioBackend == "youtube"
            };
            var youtubeNote = new System.Windows.Forms.Label
            {
                Text = "Note: YouTube requests are downloaded and played natively on PulseTunes in order to be ad-free, with automatic temp file cleanup.",
                Location = new Point(50, 144),
                Size = new Size(500, 32),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(140, 140, 140),
                Visible = _audioBackend == "youtube"
            };
            var playerVisibleCheckbox = new System.Windows.Forms.CheckBox
            {
                Text = "Show YouTube player window (uncheck for audio-only)",
                Checked = _youtubePlayerVisible,
                Location = new Point(50, 180),
                Size = new Size(500, 22),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.White,
                Visible = _audioBackend == "youtube"
            };
            // Saves the audio-only choice and applies it to a live player right away.
            playerVisibleCheckbox.CheckedChanged += (s, e) =>
            {
                _youtubePlayerVisible = playerVisibleCheckbox.Checked;
                SaveConfig();
                if (_youtubePlayer != null && !_youtubePlayer.IsDisposed)
                    _youtubePlayer.SetVisible(_youtubePlayerVisible);
            };

            var hrLabel = new System.Windows.Forms.Label
            {
                Text = "",
                Location = new Point(30, 214),
                Size = new Size(520, 1),
                BorderStyle = BorderStyle.Fixed3D
            };

            var setupTitle = new System.Windows.Forms.Label
            {
                Text = "Spotify Setup",
                Location = new Point(30, 228),
                Size = new Size(520, 24),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };

            var instructions = new System.Windows.Forms.Label
            {
                Text = "1. Click \"Open Spotify Dashboard\" and create an app.\n" +
                       "2. Edit Settings → paste the Redirect URI below → Add → Save.\n" +
                       "3. Copy the app's Client ID and paste it below.\n" +
                       "4. Click \"Link Spotify\" and approve.",
                Location = new Point(30, 256),
                Size = new Size(520, 80),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(180, 180, 180)
            };

            var redirectLabel = new System.Windows.Forms.Label
            {
                Text = "Redirect URI:",
                Location = new Point(30, 344),
                Size = new Size(400, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var uriBox = new System.Windows.Forms.TextBox
            {
                Text = redirectUri,
                ReadOnly = true,
                Location = new Point(30, 364),
                Width = 400,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10)
            };
            var copyBtn = new System.Windows.Forms.Button
            {
                Text = "Copy",
                Location = new Point(440, 363),
                Width = 90,
                Height = 25,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            copyBtn.FlatAppearance.BorderSize = 0;
            copyBtn.Click += (s, e) =>
            {
                // Clipboard access needs the STA thread set by the attribute on Main.
                Clipboard.SetText(redirectUri);
                _trayIcon?.ShowBalloonTip(1500, "Copied", "Redirect URI copied.", System.Windows.Forms.ToolTipIcon.Info);
            };

            var dashBtn = new System.Windows.Forms.Button
            {
                Text = "Open Spotify Dashboard",
                Location = new Point(30, 400),
                Width = 200,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            dashBtn.FlatAppearance.BorderSize = 0;
            dashBtn.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://developer.spotify.com/dashboard",
                    UseShellExecute = true
                });
            };

            var clientIdLabel = new System.Windows.Forms.Label
            {
                Text = "Client ID:",
                Location = new Point(30, 444),
                Size = new Size(200, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var clientIdBox = new System.Windows.Forms.TextBox
            {
                Text = _spotifyClientId,
                Location = new Point(30, 464),
                Width = 500,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10)
            };

            var statusLabel = new System.Windows.Forms.Label
            {
                Text = TokenStore.HasToken() ? "✅ Spotify: Linked" : "⚠️ Spotify: Not linked",
                Location = new Point(30, 500),
                Size = new Size(500, 20),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = TokenStore.HasToken() ? Color.FromArgb(100, 220, 120) : Color.FromArgb(220, 180, 100)
            };

            var saveBtn = new System.Windows.Forms.Button
            {
                Text = "Save Client ID",
                Location = new Point(30, 528),
                Width = 160,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10)
            };
            saveBtn.FlatAppearance.BorderSize = 0;
            // Saving a new client id clears the cached Spotify token, since a token from the old
            // app would not match.
            saveBtn.Click += (s, e) =>
            {
                _spotifyClientId = clientIdBox.Text.Trim();
                SaveConfig();
                SpotifyTokenCache.Clear();
                System.Windows.Forms.MessageBox.Show("Client ID saved.", "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            var linkBtn = new System.Windows.Forms.Button
            {
                Text = "Link Spotify",
                Location = new Point(210, 528),
                Width = 160,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            linkBtn.FlatAppearance.BorderSize = 0;
            // Saves the typed client id first, then runs the loopback OAuth flow on
            // SpotifyOAuthPort and stores the refresh token it returns.
            linkBtn.Click += async (s, e) =>
            {
                string id = clientIdBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(id))
                {
                    System.Windows.Forms.MessageBox.Show("Enter your Client ID first.", "Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _spotifyClientId = id;
                SaveConfig();

                linkBtn.Enabled = false;
                linkBtn.Text = "Waiting…";
                try
                {
                    var refreshToken = await SpotifyAuth.AuthorizeAsync(id, SpotifyOAuthPort);
                    if (refreshToken != null)
                    {
                        TokenStore.SaveRefreshToken(refreshToken);
                        SpotifyTokenCache.Clear();
                        statusLabel.Text = "✅ Spotify: Linked";
                        statusLabel.ForeColor = Color.FromArgb(100, 220, 120);
                        System.Windows.Forms.MessageBox.Show("Spotify linked!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Linking failed. Check Client ID and redirect URI.", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Linking error:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    linkBtn.Enabled = true;
                    linkBtn.Text = "Link Spotify";
                }
            };

            var unlinkBtn = new System.Windows.Forms.Button
            {
                Text = "Unlink",
                Location = new Point(390, 528),
                Width = 140,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(60, 30, 35),
                ForeColor = Color.FromArgb(255, 180, 180),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10)
            };
            unlinkBtn.FlatAppearance.BorderSize = 0;
            // Deletes the stored Spotify token and cached access token; any running Spotify
            // backend then finds no token on its next request.
            unlinkBtn.Click += (s, e) =>
            {
                TokenStore.DeleteToken();
                SpotifyTokenCache.Clear();
                statusLabel.Text = "⚠️ Spotify: Not linked";
                statusLabel.ForeColor = Color.FromArgb(220, 180, 100);
            };

            var saveReconnectBtn = new System.Windows.Forms.Button
            {
                Text = "Save & Reconnect Twitch",
                Location = new Point(30, 584),
                Width = 500,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 150, 200),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            saveReconnectBtn.FlatAppearance.BorderSize = 0;

            // Saves and reconnects with the stored Twitch settings; the text boxes of the Twitch
            // dialog are not read here.
            saveReconnectBtn.Click += async (s, e) =>
            {
                SaveConfig();
                if (string.IsNullOrWhiteSpace(_twitchBot) || string.IsNullOrWhiteSpace(_twitchChannel))
                {
                    System.Windows.Forms.MessageBox.Show("Set your channel and bot name in the Twitch window first.", "Nothing to reconnect", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!TwitchTokenStore.HasRole("bot"))
                {
                    System.Windows.Forms.MessageBox.Show("Link the Bot account in the Twitch window first.", "Nothing to reconnect", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                saveReconnectBtn.Enabled = false;
                saveReconnectBtn.Text = "Reconnecting…";
                bool ok = await ConnectTwitchAsync(_twitchBot, _twitchChannel);
                saveReconnectBtn.Enabled = true;
                saveReconnectBtn.Text = "Save & Reconnect Twitch";
                if (ok)
                {
                    dialog.Close();
                    System.Windows.Forms.MessageBox.Show("Reconnected with the new settings.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Reconnect failed:\n\n" + (string.IsNullOrEmpty(_lastEventSubError) ? "Check that the bot account is linked and the channel name is spelled correctly." : _lastEventSubError),
                        "Reconnect failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            var closeBtn = new System.Windows.Forms.Button
            {
                Text = "Close",
                Location = new Point(360, 730),
                Width = 180,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 10)
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += (s, e) => dialog.Close();

            // Switching radios raises CheckedChanged on both buttons, so each handler acts only
            // for the one that became checked.
            spotifyRadio.CheckedChanged += (s, e) =>
            {
                if (!spotifyRadio.Checked)
                    return;

                _audioBackend = "spotify";
                SaveConfig();
                youtubeNote.Visible = false;
                playerVisibleCheckbox.Visible = false;
                // Stops YouTube from owning the widget and clears the cached track, then
                // ForceSendUpdate lets the Windows session fill the widget again.
                _youtubeIsPlaying = false;
                _lastTitle = "";
                _lastArtist = "";
                _lastAlbumArtBase64 = null;
                try
                {
                    if (_youtubePlayer != null && !_youtubePlayer.IsDisposed)
                        _youtubePlayer.Shutdown();
                }
                catch { }

                ForceSendUpdate();
                _ = ApplyAudioBackendChangeAsync();
            };

            // Selecting YouTube does not build the player here; ConnectTwitchAsync creates it
            // during the reconnect.
            youtubeRadio.CheckedChanged += (s, e) =>
            {
                if (!youtubeRadio.Checked)
                    return;

                _audioBackend = "youtube";
                SaveConfig();
                youtubeNote.Visible = true;
                playerVisibleCheckbox.Visible = true;

                ForceSendUpdate();

                _ = ApplyAudioBackendChangeAsync();
            };

            dialog.Controls.Add(title);
            dialog.Controls.Add(modeLabel);
            dialog.Controls.Add(spotifyRadio);
            dialog.Controls.Add(youtubeRadio);
            dialog.Controls.Add(youtubeNote);
            dialog.Controls.Add(playerVisibleCheckbox);
            dialog.Controls.Add(hrLabel);
            dialog.Controls.Add(setupTitle);
            dialog.Controls.Add(instructions);
            dialog.Controls.Add(redirectLabel);
            dialog.Controls.Add(uriBox);
            dialog.Controls.Add(copyBtn);
            dialog.Controls.Add(dashBtn);
            dialog.Controls.Add(clientIdLabel);
            dialog.Controls.Add(clientIdBox);
            dialog.Controls.Add(statusLabel);
            dialog.Controls.Add(saveBtn);
            dialog.Controls.Add(linkBtn);
            dialog.Controls.Add(unlinkBtn);
            dialog.Controls.Add(saveReconnectBtn);
            dialog.Controls.Add(closeBtn);

            dialog.ShowDialog();
        }

        // Fire-and-forget reconnect after switching backends (keeps Twitch chat alive)
        private static async Task ApplyAudioBackendChangeAsync()
        {
            try
            {
                if (_twitchClient?.IsConnected != true)
                    return; // Twitch isn't set up yet — backend takes effect on next Connect

                if (string.IsNullOrWhiteSpace(_twitchBot) || string.IsNullOrWhiteSpace(_twitchChannel))
                    return;

                await ConnectTwitchAsync(_twitchBot, _twitchChannel);
            }
            catch (Exception)
            {
            }
        }

        // Reconnect after redemptions are turned on — needs to subscribe to EventSub
        private static async Task ReconnectForRedemptionsAsync()
        {
            try
            {
                if (_twitchClient?.IsConnected != true)
                    return;

                if (!TwitchTokenStore.HasRole("broadcaster"))
                    return;

                if (string.IsNullOrWhiteSpace(_twitchBot) || string.IsNullOrWhiteSpace(_twitchChannel))
                    return;

                await ConnectTwitchAsync(_twitchBot, _twitchChannel);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A modal dialog that checks the typed port, moves the server through ChangePort, saves on
        /// success and opens the settings page with the new port.
        /// </summary>
        private static void ShowChangePortDialog()
        {
            using var dialog = new Form
            {
                Text = "Change Port",
                Width = 460,
                Height = 400,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var label = new System.Windows.Forms.Label
            {
                Text = $"Current port: {_currentPort}",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(35, 30),
                Size = new Size(375, 35),
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };

            var subLabel = new System.Windows.Forms.Label
            {
                Text = "Enter a new port number (1024-65535):",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(35, 80),
                Size = new Size(375, 25),
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.FromArgb(180, 180, 180)
            };

            var portInput = new System.Windows.Forms.TextBox
            {
                Text = _currentPort.ToString(),
                Location = new Point(35, 120),
                Width = 375,
                Height = 45,
                BackColor = Color.FromArgb(30, 30, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };

            var note = new System.Windows.Forms.Label
            {
                Text = "Your widget settings page will open automatically\nafter saving so you can copy a new OBS URL.\n\nThis only affects the widget — song requests are unaffected.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(35, 185),
                Size = new Size(375, 60),
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(180, 180, 180)
            };

            var saveBtn = new System.Windows.Forms.Button
            {
                Text = "Save & Restart",
                Width = 170,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Location = new Point(240, 275),
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            saveBtn.FlatAppearance.BorderSize = 0;

            var cancelBtn = new System.Windows.Forms.Button
            {
                Text = "Cancel",
                Width = 110,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.FromArgb(180, 180, 180),
                Cursor = Cursors.Hand,
                Location = new Point(35, 275),
                Font = new Font("Segoe UI", 12)
            };
            cancelBtn.FlatAppearance.BorderSize = 0;

            saveBtn.Click += (s, e) =>
            {
                // Typed text must be a number from 1024 to 65535; "80" or "abc" gets the
                // invalid-port message.
                if (int.TryParse(portInput.Text, out int newPort) && newPort >= 1024 && newPort <= 65535)
                {
                    if (newPort != _currentPort)
                    {
                        // ChangePort already showed its own error dialog; here the box and label
                        // are just reset to the port still in use.
                        if (!ChangePort(newPort))
                        {
                            // Port blocked — restore the displayed value so the user can retry
                            portInput.Text = _currentPort.ToString();
                            label.Text = $"Current port: {_currentPort}";
                            return;
                        }

                        // The config is saved only after the new port is serving, so a refused
                        // port is never stored.
                        SaveConfig();
                        UpdateTrayTooltip($"Pulse Tunes (Port {_currentPort}) - Waiting for music");

                        dialog.Close();

                        System.Windows.Forms.MessageBox.Show(
                            $"Port changed to {_currentPort}.\n\nYour widget settings page will now open\nso you can copy a new OBS URL.",
                            "Port Changed", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        try
                        {
                            // The settings page gets the new port as a query parameter, so the
                            // widget URL built there points at it.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = $"{SettingsPageUrl}?port={_currentPort}",
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                    else
                    {
                        dialog.Close();
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Please enter a valid port number between 1024 and 65535.", "Invalid Port",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            cancelBtn.Click += (s, e) => dialog.Close();

            dialog.Controls.Add(label);
            dialog.Controls.Add(subLabel);
            dialog.Controls.Add(portInput);
            dialog.Controls.Add(note);
            dialog.Controls.Add(saveBtn);
            dialog.Controls.Add(cancelBtn);

            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the version pair, an optional changelog and update steps, with Download opening
        /// the remote URL or the settings page.
        /// </summary>
        private static void ShowUpdateAvailableDialog(string current, UpdateInfo info)
        {
            using var dialog = new Form
            {
                Text = "Update Available",
                Width = 480,
                Height = 420,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var icon = new System.Windows.Forms.Label
            {
                Text = "🎵",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 35,
                Font = new Font("Segoe UI", 18)
            };

            var message = new System.Windows.Forms.Label
            {
                Text = $"A new version of PulseTunes is available!\n\nYour version:  v{current}\nLatest version: v{info.Version}",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 100,
                Font = new Font("Segoe UI", 10),
                Padding = new Padding(20, 10, 20, 5)
            };

            // Scrollable, selectable changelog + directions.
            var body = new System.Windows.Forms.RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.None,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.FromArgb(220, 220, 220),
                Font = new Font("Consolas", 9.5f),
                DetectUrls = false,
                WordWrap = true,
                TabStop = false
            };

            // Inset the text so it doesn't touch the window edge
            body.HandleCreated += (s, e) =>
            {
                // EM_SETRECT sets the edit control's formatting rectangle; this one insets the
                // text 20 pixels on the sides and 10 on top and bottom, using the size at handle
                // creation.
                const int EM_SETRECT = 0x00B3;
                var rect = new NativeMethods.RECT { Left = 20, Top = 10, Right = body.ClientSize.Width - 20, Bottom = body.ClientSize.Height - 10 };
                NativeMethods.SendMessage(body.Handle, EM_SETRECT, IntPtr.Zero, ref rect);
            };

            var text = new StringBuilder();
            // Without a changelog the what's-new block is left out and only the update steps
            // remain.
            if (!string.IsNullOrWhiteSpace(info.Changelog))
            {
                text.AppendLine($"WHAT'S NEW IN v{info.Version}");
                text.AppendLine("────────────────────────────");
                text.AppendLine(info.Changelog.Trim());
                text.AppendLine();
                text.AppendLine();
            }
            text.AppendLine("HOW TO UPDATE");
            text.AppendLine("─────────────");
            text.AppendLine("1. Click Download below to get the new version.");
            text.AppendLine("2. Close Pulse Tunes completely (right-click the tray icon → Exit).");
            text.AppendLine("3. Replace the old PulseTunes.exe with the new one.");
            text.AppendLine("   Put it in the SAME FOLDER as before — your settings,");
            text.AppendLine("   Twitch links, and playlist choices live next to the exe");
            text.AppendLine("   in PulseTunes.config and will be preserved.");
            text.AppendLine("4. Launch the new PulseTunes.exe.");

            body.Text = text.ToString();

            // Size the dialog to fit content — measure using WinForms so the
            // body height isn't 0 at construction time.
            int contentHeight = TextRenderer.MeasureText(
                body.Text,
                body.Font,
                new Size(body.ClientSize.Width - 40, int.MaxValue),
                TextFormatFlags.WordBreak).Height;
            // Adds the two top labels, 35 and 100, plus 90 for buttons and chrome to the measured
            // text; a text of 200 gives 425. Above 520 the dialog is capped there and the body
            // scrolls.
            int desiredHeight = contentHeight + icon.Height + message.Height + 50 + 40;
            if (desiredHeight > 520)
            {
                dialog.Height = 520;
                body.ScrollBars = RichTextBoxScrollBars.Vertical;
            }
            else
            {
                dialog.Height = desiredHeight;
            }

            // An empty download URL, as with the plain-text fallback, sends Download to the
            // settings page.
            string targetUrl = !string.IsNullOrWhiteSpace(info.DownloadUrl)
                ? info.DownloadUrl
                : SettingsPageUrl;

            var buttons = new System.Windows.Forms.FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Bottom,
                Height = 45,
                Padding = new Padding(10, 0, 10, 10),
                BackColor = Color.FromArgb(18, 18, 24)
            };

            var downloadBtn = new System.Windows.Forms.Button
            {
                Text = "Download",
                Width = 95,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            downloadBtn.FlatAppearance.BorderSize = 0;
            downloadBtn.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetUrl,
                    UseShellExecute = true
                });
                dialog.Close();
            };

            var laterBtn = new System.Windows.Forms.Button
            {
                Text = "Later",
                Width = 80,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.FromArgb(180, 180, 180),
                Cursor = Cursors.Hand
            };
            laterBtn.FlatAppearance.BorderSize = 0;
            laterBtn.Click += (s, e) => dialog.Close();

            buttons.Controls.Add(downloadBtn);
            buttons.Controls.Add(laterBtn);

            // Add RichTextBox (DockStyle.Fill) first so it occupies the remaining
            // space between the docked Top controls and the docked Bottom buttons.
            dialog.Controls.Add(body);
            dialog.Controls.Add(message);
            dialog.Controls.Add(icon);
            // The bottom button row is added last.
            dialog.Controls.Add(buttons);

            dialog.ShowDialog();
        }

        private static void ShowUpToDateDialog()
        {
            using var dialog = new Form
            {
                Text = "Up to Date",
                Width = 320,
                Height = 200,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var icon = new System.Windows.Forms.Label
            {
                Text = "✅",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 40,
                Font = new Font("Segoe UI", 18)
            };

            var message = new System.Windows.Forms.Label
            {
                Text = $"You're up to date!\n\nPulseTunes v{CurrentVersion} is the latest version.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10),
                Padding = new Padding(20, 0, 20, 10)
            };

            var okBtn = new System.Windows.Forms.Button
            {
                Text = "OK",
                Width = 80,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Location = new Point(115, 90)
            };
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.Click += (s, e) => dialog.Close();

            dialog.Controls.Add(icon);
            dialog.Controls.Add(message);
            dialog.Controls.Add(okBtn);
            // Brings the button above the label that fills the dialog, which would otherwise cover
            // it.
            okBtn.BringToFront();

            dialog.ShowDialog();
        }

        private static void ShowUpdateFailedDialog()
        {
            using var dialog = new Form
            {
                Text = "Check Failed",
                Width = 320,
                Height = 200,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var icon = new System.Windows.Forms.Label
            {
                Text = "⚠️",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 40,
                Font = new Font("Segoe UI", 18)
            };

            var message = new System.Windows.Forms.Label
            {
                Text = "Could not check for updates.\n\nPlease check your internet connection\nand try again.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10),
                Padding = new Padding(20, 0, 20, 10)
            };

            var okBtn = new System.Windows.Forms.Button
            {
                Text = "OK",
                Width = 80,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Location = new Point(115, 90)
            };
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.Click += (s, e) => dialog.Close();

            dialog.Controls.Add(icon);
            dialog.Controls.Add(message);
            dialog.Controls.Add(okBtn);
            // Same layering as the up-to-date dialog: the button is raised over the label that
            // fills the form.
            okBtn.BringToFront();

            dialog.ShowDialog();
        }

        private static void ShowAboutPopup()
        {
            using var about = new Form
            {
                Text = "About Pulse Tunes",
                Width = 420,
                Height = 320,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(18, 18, 24),
                ForeColor = Color.White
            };

            var titleLabel = new System.Windows.Forms.Label
            {
                Text = "🎵 Pulse Tunes",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 40,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Padding = new Padding(10)
            };

            // Shows the version and the port the server is using, as read when the dialog opens.
            var message = new System.Windows.Forms.Label
            {
                Text = $"Version {CurrentVersion}\n\n" +
                       "Reads what's playing on your PC and sends it\n" +
                       "to your OBS stream widget in real time.\n\n" +
                       "Now with Twitch !sr song requests over\n" +
                       "Spotify or YouTube, and Channel Point redemptions.\n\n" +
                       $"Port: {_currentPort}  •  Is the current port used",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9),
                Padding = new Padding(20)
            };

            var okBtn = new System.Windows.Forms.Button
            {
                Text = "OK",
                Width = 80,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 42, 77),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.Location = new Point(160, 195);
            okBtn.Click += (s, e) => about.Close();

            about.Controls.Add(titleLabel);
            about.Controls.Add(message);
            about.Controls.Add(okBtn);
            // The button sits at fixed coordinates over the filling label, so it is raised to stay
            // visible and clickable.
            okBtn.BringToFront();

            about.ShowDialog();
        }
    }
}
