namespace MusicNowPlaying
{
    /// <summary>
    /// A named source that resolves a query and reports the track added.
    /// </summary>
    internal interface IAudioBackend
    {
        string Name { get; }
        Task<(bool Success, string Title, string Artist, string? AlbumArt)> EnqueueAsync(string query);
    }
}
