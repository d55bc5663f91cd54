/*
 * Turns a free-text song request into one queued Spotify track. AddToQueueAsync calls
 * SearchCandidatesAsync, which runs up to three RunSearchAsync calls against the Web API search
 * endpoint. PickBestCandidate then scores the results, using Tokenize and TokenSimilarity, and the
 * winner's URI is posted to the player queue endpoint. One static HttpClient serves every request.
 * Every outcome, including HTTP refusals, network errors and timeouts, comes back as the result
 * tuple, with the reason in the error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MusicNowPlaying
{
    internal static class SpotifyQueue
    {
        /// <summary>
        /// Shared by the search and queue calls. The 15 s limit applies to each request separately,
        /// and when it runs out the request ends in a TaskCanceledException, which AddToQueueAsync
        /// catches.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Resolves <paramref name="query"/> (a search phrase like "artist - track") via the
        /// Spotify Web API and adds the single best match to the user's playback queue. Any
        /// failure comes back in the error string so the caller can tell chat -- no candidate
        /// is queued blind, we'd rather say "couldn't find that track" than guess wrong.
        /// </summary>
        public static async Task<(bool Ok, string TrackName, string ArtistName, string? Error)>
            AddToQueueAsync(string accessToken, string query)
        {
            // A blank token returns before any network call is made.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (false, "", "",
                    "Spotify is not linked (or the token expired) — link Spotify again");
            }

            try
            {
                // An empty list means either that nothing matched or that a search request got a
                // non-success status, because RunSearchAsync returns an empty list in both cases.
                var candidates = await SearchCandidatesAsync(accessToken, query);
                if (candidates.Count == 0)
                {
                    return (false, "", "", "couldn't find that track");
                }

                // This can still come back null when candidates exist: the query may yield no
                // tokens (for example only one-letter words), or the best score may be below 2.
                var best = PickBestCandidate(query, candidates);
                if (best == null)
                {
                    return (false, "", "", "couldn't find that track");
                }

                // The spotify:track:... URI contains colons, so it is escaped to travel as a
                // single query-string value.
                var endpoint = "https://api.spotify.com/v1/me/player/queue?uri=" +
                               Uri.EscapeDataString(best.Uri);
                using var queueRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
                queueRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var queueResponse = await _http.SendAsync(queueRequest);

                if (queueResponse.IsSuccessStatusCode)
                {
                    // On success the error element is an empty string rather than null.
                    return (true, best.Name, best.ArtistName, "");
                }

                // Maps the statuses the code singles out to advice for the requester; any other
                // status is reported as its number and reason phrase.
                var queueErr = queueResponse.StatusCode switch
                {
                    HttpStatusCode.Forbidden =>
                        "Spotify refused it (403) — check that the account has Premium",
                    HttpStatusCode.NotFound =>
                        "no active Spotify device was found — start playing something in Spotify",
                    HttpStatusCode.Unauthorized =>
                        "the Spotify login expired — link Spotify again",
                    _ =>
                        $"Spotify returned {(int)queueResponse.StatusCode} {queueResponse.ReasonPhrase}"
                };
                // The matched track name and artist are returned even on failure, so the caller
                // can say which track could not be queued.
                return (false, best.Name, best.ArtistName, $"couldn't queue it: {queueErr}");
            }
            // A network error or the 15 s timeout, while searching or queueing, also comes back
            // in the error string.
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return (false, "", "", "couldn't reach Spotify — try again in a moment");
            }
        }

        /// <summary>
        /// One search hit, flattened from the JSON track item. ArtistName is always
        /// AllArtistNames[0], and RunSearchAsync only builds a Candidate when that list is
        /// non-empty.
        /// </summary>
        private class Candidate
        {
            public string Uri { get; set; } = "";
            public string Name { get; set; } = "";        // track name
            public string ArtistName { get; set; } = "";  // first/primary artist, for announcements
            public List<string> AllArtistNames { get; set; } = new();
            public string AlbumName { get; set; } = "";
        }

        /// <summary>
        /// For "left - right" queries, searches both orders (track/artist and artist/track) so a
        /// requester who guessed the wrong order still finds the right track; falls back to a
        /// plain search of both parts when neither order finds anything.
        /// </summary>
        private static async Task<List<Candidate>> SearchCandidatesAsync(string accessToken, string query)
        {
            var trimmed = query.Trim();
            // Only a hyphen with a space on each side counts as the separator, so "a-ha" is never
            // split. Splitting stops after the first separator: "A - B - C" gives left "A" and
            // right "B - C".
            if (trimmed.Contains(" - "))
            {
                var parts = trimmed.Split(new[] { " - " }, 2, StringSplitOptions.None);
                var left = parts[0].Trim();
                var right = parts[1].Trim();

                // The field-filtered searches run one after the other, and the track-then-artist
                // reading goes first.
                var byTrackArtist = await RunSearchAsync(accessToken, "track:" + left + " artist:" + right);
                var byArtistTrack = await RunSearchAsync(accessToken, "track:" + right + " artist:" + left);

                var merged = new List<Candidate>();
                // Both searches can return the same track, so results are de-duplicated by URI,
                // ignoring case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Results from the first reading come first in the merged list. PickBestCandidate
                // keeps the earlier candidate on a tied score, so the first reading wins ties.
                foreach (var candidate in byTrackArtist.Concat(byArtistTrack))
                {
                    if (seen.Add(candidate.Uri))
                    {
                        merged.Add(candidate);
                    }
                }

                // The plain-text fallback runs only when both field-filtered searches came back
                // empty. Because seen is empty at that point, every fallback hit is kept.
                if (merged.Count == 0)
                {
                    foreach (var candidate in await RunSearchAsync(accessToken, left + " " + right))
                    {
                        if (seen.Add(candidate.Uri))
                        {
                            merged.Add(candidate);
                        }
                    }
                }

                return merged;
            }

            // Without a " - " separator, the trimmed query goes out as one plain search.
            return await RunSearchAsync(accessToken, trimmed);
        }

        /// <summary>
        /// Runs one Spotify /v1/search query and returns the track candidates it found.
        /// </summary>
        private static async Task<List<Candidate>> RunSearchAsync(string accessToken, string spotifyQuery)
        {
            // The list stays empty for a blank query, a non-success status, or a body without
            // tracks.items. Each call asks for at most 10 tracks, so the merged list holds at most
            // 20.
            var candidates = new List<Candidate>();
            if (string.IsNullOrWhiteSpace(spotifyQuery))
            {
                return candidates;
            }

            var endpoint = "https://api.spotify.com/v1/search?q=" +
                           Uri.EscapeDataString(spotifyQuery) + "&type=track&limit=10";
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return candidates;
            }
            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("tracks", out var tracks))
            {
                return candidates;
            }
            if (!tracks.TryGetProperty("items", out var items))
            {
                return candidates;
            }

            foreach (var item in items.EnumerateArray())
            {
                // GetProperty throws when a field is missing and GetString throws when a value
                // isn't a string. The catch turns either into skipping that item.
                try
                {
                    var uri = item.GetProperty("uri").GetString();
                    var name = item.GetProperty("name").GetString() ?? "";
                    var artistsProp = item.GetProperty("artists");
                    // An item without a URI cannot be queued, and one without artists cannot be
                    // announced, so both are dropped.
                    if (string.IsNullOrEmpty(uri) || artistsProp.GetArrayLength() == 0)
                    {
                        continue;
                    }

                    var artistNames = new List<string>();
                    foreach (var a in artistsProp.EnumerateArray())
                    {
                        var n = a.GetProperty("name").GetString();
                        if (!string.IsNullOrWhiteSpace(n))
                        {
                            artistNames.Add(n);
                        }
                    }
                    // An artists array whose names are all blank is treated the same as an empty
                    // one.
                    if (artistNames.Count == 0)
                    {
                        continue;
                    }

                    // The album is optional and stays empty when album.name is missing.
                    var albumName = "";
                    if (item.TryGetProperty("album", out var album) &&
                        album.TryGetProperty("name", out var albumNameProp))
                    {
                        albumName = albumNameProp.GetString() ?? "";
                    }

                    candidates.Add(new Candidate
                    {
                        Uri = uri,
                        Name = name,
                        ArtistName = artistNames[0],
                        AllArtistNames = artistNames,
                        AlbumName = albumName
                    });
                }
                catch
                {
                    // Skip any item that doesn't have the fields we need.
                }
            }

            return candidates;
        }

        /// <summary>
        /// Scores each candidate by how many query words appear (exactly or nearly) in its
        /// track name and artist names; returns null when nothing scores well enough.
        /// </summary>
        private static Candidate? PickBestCandidate(string query, List<Candidate> candidates)
        {
            if (candidates.Count == 0)
            {
                return null;
            }

            // The query is tokenized whole, so words from both sides of a "left - right" request
            // count against the title and the artists alike.
            var queryTokens = Tokenize(query);
            if (queryTokens.Count == 0)
            {
                return null;
            }

            Candidate? best = null;
            // Starting at -1 means the first candidate is always taken, even with a score of 0.
            // The strict > keeps the earlier candidate on a tie.
            var bestScore = -1;
            foreach (var candidate in candidates)
            {
                var score = 0;
                var nameTokens = Tokenize(candidate.Name);
                // Words from all credited artists are merged, so a featured artist's name also
                // scores.
                var artistTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var artist in candidate.AllArtistNames)
                {
                    foreach (var token in Tokenize(artist))
                    {
                        artistTokens.Add(token);
                    }
                }

                // For each query word, the title gives 3 for an exact match or 2 for a near match
                // (similarity of at least 0.75). Separately, the artists give 2 for an exact match
                // or 1 for a near match. Example: query "Adele - Hello" against "Hello" by Adele
                // gives 3 + 2 = 5. "adele" and "hello" differ by more than one edit, so neither
                // word also earns a near-match point on the other field.
                foreach (var token in queryTokens)
                {
                    if (nameTokens.Contains(token))
                    {
                        score += 3;
                    }
                    else if (nameTokens.Any(t => TokenSimilarity(token, t) >= 0.75))
                    {
                        score += 2;
                    }

                    if (artistTokens.Contains(token))
                    {
                        score += 2;
                    }
                    else if (artistTokens.Any(t => TokenSimilarity(token, t) >= 0.75))
                    {
                        score += 1;
                    }
                }

                // The title's word set must equal the whole query's word set, so this +5 only
                // applies when the query has no extra words, such as artist words that aren't in
                // the title.
                if (nameTokens.SetEquals(queryTokens))
                {
                    score += 5;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // A score of at least 2 needs an exact artist word or an exact or near title word. A
            // single near artist match (score 1) is rejected.
            if (best == null || bestScore < 2)
            {
                return null;
            }
            return best;
        }

        /// <summary>
        /// Case-insensitive similarity in [0, 1] based on the Levenshtein distance; words of very
        /// different lengths count as unrelated.
        /// </summary>
        private static double TokenSimilarity(string a, string b)
        {
            // An empty word is never similar to anything.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return 0;
            }
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            var lengthA = a.Length;
            var lengthB = b.Length;
            // If the shorter word is less than 60% of the longer one's length, the edit distance
            // is skipped. "love" vs "lovely" (4/6 ≈ 0.67) is compared; "hi" vs "high" (2/4 = 0.5)
            // returns 0.
            if ((double)Math.Min(lengthA, lengthB) / Math.Max(lengthA, lengthB) < 0.6)
            {
                return 0;
            }

            // Levenshtein distance kept in two rows: previous holds the distances for a's prefix
            // of length i-1 against every prefix of b.
            var previous = new int[lengthB + 1];
            var current = new int[lengthB + 1];
            for (var j = 0; j <= lengthB; j++)
            {
                previous[j] = j;
            }

            for (var i = 1; i <= lengthA; i++)
            {
                current[0] = i;
                for (var j = 1; j <= lengthB; j++)
                {
                    var cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                    // The minimum of insertion, deletion and substitution (cost 0 when the letters
                    // match, ignoring case).
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                (previous, current) = (current, previous);
            }

            // After the last row the arrays have been swapped, so the final row is in previous.
            var distance = previous[lengthB];
            // The distance is normalised by the longer length. Example: "colour" vs "color" has
            // distance 1, so 1 - 1/6 ≈ 0.83, a near match at the 0.75 threshold.
            return 1.0 - (double)distance / Math.Max(lengthA, lengthB);
        }

        /// <summary>
        /// Lower-cased words of at least two characters, ignoring anything in (...) or [...].
        /// </summary>
        private static HashSet<string> Tokenize(string s)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s))
            {
                return tokens;
            }

            var lower = s.ToLowerInvariant();
            var stripped = new StringBuilder();
            // Nesting depth of ( and [. A closing bracket at depth 0 is ignored, and an unclosed
            // opening bracket drops the rest of the string. Example: "song (remastered)" keeps
            // "song ".
            var depth = 0;
            foreach (var ch in lower)
            {
                if (ch == '(' || ch == '[')
                {
                    depth++;
                }
                else if (ch == ')' || ch == ']')
                {
                    if (depth > 0)
                    {
                        depth--;
                    }
                }
                else if (depth == 0)
                {
                    stripped.Append(ch);
                }
            }

            // An apostrophe is not a separator, so "don't" stays one word.
            var separators = new[] { ' ', '-', '/', ',', '.', '&', '!', '?' };
            foreach (var part in stripped.ToString().Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = part.Trim();
                // One-letter words such as "a" or "i" are dropped, which shrinks the set that
                // SetEquals compares.
                if (token.Length >= 2)
                {
                    tokens.Add(token);
                }
            }

            return tokens;
        }
    }
}
