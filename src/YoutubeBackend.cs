using System.IO;
using System.Net.Http;
using YoutubeExplode;
using YoutubeExplode.Common;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace MusicNowPlaying
{
    /// <summary>
    /// Resolves requests on YouTube, downloads the audio-only mp4 stream to a temp file named
    /// pulse_tunes_* and hands it to the player window, which deletes it after playback.
    /// </summary>
    internal class YoutubeBackend : IAudioBackend
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private readonly YoutubeClient _youtube = new();
        private readonly YoutubePlayerForm _player;

        public string Name => "YouTube";

        public YoutubeBackend(YoutubePlayerForm player)
        {
            _player = player;
        }

        /// <summary>
        /// A YouTube URL or the first search hit is downloaded and queued on the player. Never
        /// throws; a failure comes back as a short error for chat.
        /// </summary>
        public async Task<(bool ok, string title, string artist, string error)> EnqueueAsync(string query)
        {
            var videoId = await FindVideoAsync(query);
            if (videoId == null)
                return (false, "", "", "couldn't find that on YouTube");
            var (filePath, title, artist, albumArt) = await PrepareVideoAsync(videoId, "", "");
            if (filePath == null)
                return (false, "", "", "couldn't download that YouTube video");
            _player.Enqueue(filePath, title, artist, albumArt);
            return (true, title, artist, "");
        }

        /// <summary>
        /// The playlist's entries in order; empty when it can't be read (private, deleted, bad URL).
        /// </summary>
        public async Task<List<(string VideoId, string Title, string Artist)>> ResolvePlaylistAsync(string playlistUrl)
        {
            var entries = new List<(string VideoId, string Title, string Artist)>();
            try
            {
                await foreach (var video in _youtube.Playlists.GetVideosAsync(playlistUrl.Trim()))
                    entries.Add((video.Id.Value, video.Title, video.Author.ChannelTitle));
            }
            catch (Exception)
            {
                entries.Clear();
            }
            return entries;
        }

        /// <summary>
        /// Downloads the video's audio and reads its metadata. The given title and artist fill in
        /// where the metadata is blank. FilePath is null when the video could not be prepared.
        /// </summary>
        public async Task<(string? FilePath, string Title, string Artist, string? AlbumArt)> PrepareVideoAsync(string videoId, string title, string artist)
        {
            string? filePath = null;
            try
            {
                var video = await _youtube.Videos.GetAsync(videoId);
                var manifest = await _youtube.Videos.Streams.GetManifestAsync(videoId);
                var audio = manifest.GetAudioOnlyStreams().Where(s => s.Container == Container.Mp4).TryGetWithHighestBitrate();
                if (audio == null)
                    return (null, title, artist, null);

                filePath = Path.Combine(Path.GetTempPath(), $"pulse_tunes_{Guid.NewGuid():N}.{audio.Container.Name}");
                await _youtube.Videos.Streams.DownloadAsync(audio, filePath);

                string? albumArt = null;
                try
                {
                    var thumbnail = video.Thumbnails.TryGetWithHighestResolution();
                    if (thumbnail != null)
                        albumArt = Convert.ToBase64String(await _http.GetByteArrayAsync(thumbnail.Url));
                }
                catch (Exception) { }

                return (filePath,
                    string.IsNullOrWhiteSpace(video.Title) ? title : video.Title,
                    string.IsNullOrWhiteSpace(video.Author.ChannelTitle) ? artist : video.Author.ChannelTitle,
                    albumArt);
            }
            catch (Exception)
            {
                try { if (filePath != null && File.Exists(filePath)) File.Delete(filePath); } catch { }
                return (null, title, artist, null);
            }
        }

        /// <summary>The playlist's first track, prepared; null when there is none.</summary>
        public async Task<(string? FilePath, string Title, string Artist, string? AlbumArt)?> ResolvePlayNowFromPlaylistAsync(string playlistUrl)
        {
            var entries = await ResolvePlaylistAsync(playlistUrl);
            if (entries.Count == 0) return null;
            var prepared = await PrepareVideoAsync(entries[0].VideoId, entries[0].Title, entries[0].Artist);
            return prepared.FilePath == null ? null : prepared;
        }

        /// <summary>The first hit for a URL or search, prepared; null when there is none.</summary>
        public async Task<(string? FilePath, string Title, string Artist, string? AlbumArt)?> ResolvePlayNowAsync(string query)
        {
            var videoId = await FindVideoAsync(query);
            if (videoId == null) return null;
            var prepared = await PrepareVideoAsync(videoId, "", "");
            return prepared.FilePath == null ? null : prepared;
        }

        private async Task<string?> FindVideoAsync(string query)
        {
            // Only a link counts as a video id; a one-word query of 11 letters is still a search.
            var parsed = query.Contains("youtu") ? VideoId.TryParse(query.Trim()) : null;
            if (parsed != null) return parsed.Value.Value;
            try
            {
                var hits = await _youtube.Search.GetVideosAsync(query).CollectAsync(1);
                return hits.Count > 0 ? hits[0].Id.Value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
