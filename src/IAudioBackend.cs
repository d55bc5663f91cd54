namespace MusicNowPlaying
{
    /// <summary>
    /// A named source that resolves a query and reports the track added, or the error text to
    /// post in chat when it could not.
    /// </summary>
    internal interface IAudioBackend
    {
        string Name { get; }
        Task<(bool ok, string title, string artist, string error)> EnqueueAsync(string query);
    }
}
