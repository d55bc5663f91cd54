using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    /// <summary>
    /// A request that has been accepted and enqueued, awaiting confirmation that
    /// Spotify is actually playing it.
    /// </summary>
    internal class PendingRequest
    {
        public string Requester { get; set; } = "";
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        /// <summary>Normalized (lowercased, bracket-stripped) title for matching against GSMTC updates.</summary>
        public string NormalizedTitle { get; set; } = "";
        public DateTime RequestedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Owns the chat subscription for its lifetime: it attaches to OnMessage in the constructor and
    /// detaches in Dispose. Both the chat path and the channel-points path feed the same pending
    /// list and queue limit.
    /// </summary>
    internal class SongRequestService : IDisposable
    {
        private readonly TwitchChatClient _twitch;
        private readonly IAudioBackend    _backend;

        public string Command { get; set; } = "!sr";
        public bool   Enabled { get; set; } = true;

        /// <summary>
        /// Requests older than this are pruned from the pending list so they don't leak memory.
        /// </summary>
        private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Guarded by lock(_pending) everywhere. An entry is added as a reservation with an empty
        /// NormalizedTitle before the backend call. It counts toward _maxQueue while its title is
        /// still empty.
        /// </summary>
        private readonly List<PendingRequest> _pending = new();
        private readonly ConcurrentDictionary<string, DateTime> _lastChatRequest =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Dedupe key for channel-point redemptions. TTL-pruned.</summary>
        private readonly ConcurrentDictionary<string, DateTime> _recentRedemptionKeys =
            new(StringComparer.OrdinalIgnoreCase);

        private const int RedemptionDedupeWindowSeconds = 5;

        /// <summary>Number of songs currently waiting for GSMTC to confirm playback.</summary>
        public int PendingCount
        {
            // Prunes before counting, so expired entries never inflate the number.
            get { lock (_pending) { PruneLocked(); return _pending.Count; } }
        }

        /// <summary>
        /// The caller must already hold the lock on _pending.
        /// </summary>
        private void PruneLocked()
        {
            var cutoff = DateTime.UtcNow - PendingLifetime;
            _pending.RemoveAll(p => p.RequestedAt < cutoff);
        }

        private int _cooldownSeconds = 120;
        private int _maxQueue        = 10;

        /// <summary>
        /// Raised when an accepted Channel Points redemption fails at enqueue time
        /// (full queue, backend error, unavailable song). Subscriber should refund and post a chat message.
        /// </summary>
        public event Func<string, string, string, Task<bool>>? OnRedemptionFailed;

        public SongRequestService(TwitchChatClient twitch, IAudioBackend backend)
        {
            _twitch  = twitch;
            _backend = backend;
            _twitch.OnMessage += HandleMessage;
        }

        public void Dispose()
        {
            try { _twitch.OnMessage -= HandleMessage; } catch { /* ignore */ }
        }

        public void Configure(int cooldownSeconds, int maxQueue)
        {
            // A cooldown of 0 means no cooldown. The queue limit is never below 1, so at least one
            // request can always be reserved.
            _cooldownSeconds = Math.Max(0, cooldownSeconds);
            _maxQueue        = Math.Max(1, maxQueue);
        }

        /// <summary>
        /// Called whenever GSMTC reports a new track.
        /// If there's a pending request whose title matches the currently playing
        /// track, announce "your song is now playing" and remove it from the queue.
        /// </summary>
        public void OnTrackChanged(string? currentTitle, string? currentArtist)
        {
            if (string.IsNullOrWhiteSpace(currentTitle)) return;

            var normCurrent = Normalize(currentTitle);

            PendingRequest? matched = null;
            lock (_pending)
            {
                PruneLocked();
                // The Length check keeps reservations whose backend call is still running from
                // matching. A title made only of brackets, such as "(intro)", normalizes to "".
                // Without the check it would match them.
                matched = _pending.FirstOrDefault(p =>
                    p.NormalizedTitle.Length > 0 && p.NormalizedTitle == normCurrent);

                // Only the first match is removed. Two requests for the same title are announced
                // on two separate track changes.
                if (matched == null) return;
                _pending.Remove(matched);
            }

            // The chat message is sent outside the lock and not awaited, so slow chat I/O never
            // holds up other request handling.
            _ = _twitch.SendMessageAsync(
                $"@{matched.Requester} your song is now playing: {matched.Title} — {matched.Artist}");
        }

        private async Task<(bool ok, string title, string artist, string error)> SafeEnqueueAsync(string query)
        {
            try
            {
                return await _backend.EnqueueAsync(query);
            }
            catch (Exception)
            {
                return (false, "", "", "backend error");
            }
        }

        /// <summary>
        /// Channel Points path: enqueue directly without running the chat cooldown.
        /// No per-chat-user rate limit.
        /// </summary>
        public async Task HandleRedemptionRequestAsync(string user, string query, string redemptionId, string rewardId = "")
        {
            if (string.IsNullOrWhiteSpace(query)) return;
            query = query.Trim();

            // Reject duplicate redemptions (EventSub can deliver the same event twice during
            // websocket failover or network blips). 5s window keyed by user+query.
            var dedupeKey = user.ToLowerInvariant() + "|" + query.ToLowerInvariant();
            var now = DateTime.UtcNow;
            if (!_recentRedemptionKeys.TryAdd(dedupeKey, now))
            {
                // The entry may have been removed between TryAdd and this read. In that case it
                // falls through and is stamped afresh.
                if (_recentRedemptionKeys.TryGetValue(dedupeKey, out var prior))
                {
                    var age = (now - prior).TotalSeconds;
                    if (age < RedemptionDedupeWindowSeconds)
                    {
                        return; // same redemption seen recently — drop, no refund, no chat msg
                    }
                }
                // Replace stale or unparseable entry with a fresh stamp.
                _recentRedemptionKeys[dedupeKey] = now;
            }

            // Opportunistic TTL cleanup so the dict doesn't grow forever across long sessions.
            if (_recentRedemptionKeys.Count > 200)
            {
                // Runs only once more than 200 keys exist, and removes only keys older than 30 s.
                // The count can therefore stay above 200 when many keys are recent.
                var cutoff = now.AddSeconds(-30);
                foreach (var stale in _recentRedemptionKeys.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    _recentRedemptionKeys.TryRemove(stale, out _);
            }

            // Reserve the queue slot atomically BEFORE the backend round-trip, so a
            // concurrent chat !sr can't sneak in between the check and the pending.Add.
            var reservation = new PendingRequest { Requester = user, RequestedAt = DateTime.UtcNow };
            // The per-user chat cooldown is not consulted here. Only the queue limit applies to
            // redemptions.
            bool queueFull = false;
            lock (_pending)
            {
                PruneLocked();
                if (_pending.Count >= _maxQueue)
                {
                    queueFull = true;
                }
                else
                {
                    _pending.Add(reservation);
                }
            }

            if (queueFull)
            {
                // The dedupe key is kept on a full queue. The same user and query within 5 s is
                // then dropped silently instead of being refunded twice.
                await NotifyFailureAsync(user, redemptionId, rewardId, $"the queue is full ({_maxQueue} max)");
                return;
            }

            var (ok, title, artist, error) = await SafeEnqueueAsync(query);

            if (ok)
            {
                // OnTrackChanged reads NormalizedTitle under the same lock, so the three fields
                // are filled in together.
                lock (_pending)
                {
                    reservation.Title           = title;
                    reservation.Artist          = artist;
                    reservation.NormalizedTitle = Normalize(title);
                }
                await _twitch.SendMessageAsync($"@{user} queued: {title} — {artist}");
            }
            else
            {
                // Release the reservation and the dedupe key, then route through the shared
                // failure handler that fires OnRedemptionFailed (refund).
                lock (_pending)
                {
                    _pending.Remove(reservation);
                }
                // Dropping the key lets a retry of the same song be processed right after the
                // refund.
                _recentRedemptionKeys.TryRemove(dedupeKey, out _);
                await NotifyFailureAsync(user, redemptionId, rewardId, error);
            }
        }

        private async Task NotifyFailureAsync(string user, string redemptionId, string rewardId, string error)
        {
            var refunded = false;
            // A refund is attempted only for a real redemption id with a subscriber. A throwing
            // handler counts as not refunded. With several subscribers, the result of the last one
            // decides the message.
            if (!string.IsNullOrEmpty(redemptionId) && OnRedemptionFailed != null)
            {
                try { refunded = await OnRedemptionFailed(redemptionId, rewardId, error); }
                catch (Exception) { /* refund is best-effort */ }
            }
            await _twitch.SendMessageAsync(refunded
                ? $"@{user} {error}. Your Channel Points were refunded."
                : $"@{user} {error}.");
        }

        // Fire and forget the whole pipeline — never let an exception escape to the WebSocket loop
        private void HandleMessage(string user, string message)
        {
            // Task.Run returns control to the chat client at once. Each message is handled
            // independently, so two messages from one user can run concurrently.
            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleMessageAsync(user, message);
                }
                catch (Exception)
                {
                    // swallow — any error here would otherwise kill the WebSocket pump
                }
            });
        }

        private async Task HandleMessageAsync(string user, string message)
        {
            // A space must follow the command, so a bare "!sr" is ignored. The Enabled check comes
            // after this one, so ordinary chat never triggers the disabled reply.
            if (!message.StartsWith(Command + " ", StringComparison.OrdinalIgnoreCase)) return;

            if (!Enabled)
            {
                await _twitch.SendMessageAsync($"@{user} song requests are currently disabled.");
                return;
            }

            // This skips the command plus its space. For "!sr never gonna" the query becomes
            // "never gonna".
            var query = message.Substring(Command.Length + 1).Trim();
            if (string.IsNullOrWhiteSpace(query)) return;

            var now = DateTime.UtcNow;

            // Cheap in-memory cooldown check before hitting the backend
            if (_lastChatRequest.TryGetValue(user, out var last))
            {
                var elapsed = (now - last).TotalSeconds;
                if (elapsed < _cooldownSeconds)
                {
                    // With a 120 s cooldown and 30.2 s elapsed, this gives ceil(89.8) = 90.
                    var left = (int)Math.Ceiling(_cooldownSeconds - elapsed);
                    await _twitch.SendMessageAsync($"@{user} wait {left}s before requesting again.");
                    return;
                }
            }

            // Reserve the queue slot atomically before the backend round-trip (see HandleRedemption).
            var reservation = new PendingRequest { Requester = user, RequestedAt = now };
            bool queueFull = false;
            lock (_pending)
            {
                PruneLocked();
                if (_pending.Count >= _maxQueue)
                {
                    queueFull = true;
                }
                else
                {
                    _pending.Add(reservation);
                }
            }

            if (queueFull)
            {
                await _twitch.SendMessageAsync($"@{user} the queue is full ({_maxQueue} max). Try again later.");
                return;
            }

            // Stamp the cooldown only after the reservation is in place — a full queue shouldn't burn it.
            _lastChatRequest[user] = now;

            var (ok, title, artist, error) = await SafeEnqueueAsync(query);

            if (ok)
            {
                lock (_pending)
                {
                    reservation.Title           = title;
                    reservation.Artist          = artist;
                    reservation.NormalizedTitle = Normalize(title);
                }
                await _twitch.SendMessageAsync($"@{user} queued: {title} — {artist}");
            }
            else
            {
                // Release the reservation and the user's cooldown.
                lock (_pending)
                {
                    _pending.Remove(reservation);
                }
                // On a failed enqueue the cooldown is removed entirely, not restored to an earlier
                // stamp. The user can retry immediately.
                _lastChatRequest.TryRemove(user, out _);
                await _twitch.SendMessageAsync($"@{user} {error}");
            }
        }

        // ── Title normalization for matching GSMTC updates ───────────────────
        // Strips "(radio edit)", "[Remastered 2009]", " - Remastered" etc so the
        // title Spotify reports back at playback time matches the track we queued.
        private static readonly Regex _bracketRegex = new(@"\s*[\(\[].*?[\)\]]", RegexOptions.Compiled);
        private static readonly Regex _whitespaceRegex = new(@"\s+", RegexOptions.Compiled);

        private static string Normalize(string? input)
        {
            // An empty result never matches a pending entry, because of the Length check in
            // OnTrackChanged.
            if (string.IsNullOrWhiteSpace(input)) return "";

            var s = input.ToLowerInvariant().Trim();
            s = _bracketRegex.Replace(s, "");

            // Drop the "- remastered 2011" / "- live" tail after a hyphen
            var dashIdx = s.IndexOf(" - ", StringComparison.Ordinal);
            // The > 0 test leaves alone a string that starts with " - ". "Song Title - Remastered
            // 2011" becomes "song title".
            if (dashIdx > 0) s = s.Substring(0, dashIdx);

            s = _whitespaceRegex.Replace(s, " ").Trim();
            return s;
        }
    }
}
