/*
 * Writes version.json and version.txt into the updates folder, which each test gets empty and
 * leaves deleted. Each test then runs the program's update check through reflection and unwraps
 * its result into a tuple. A non-empty JSON version wins, the text file is the fallback, and with
 * neither the result is null.
 */
using MusicNowPlaying;
using Xunit;

namespace PulseTunes.Tests;

/// <summary>The update check against the replacement update server (stubs/.state/updates overrides its files).</summary>
public class UpdateTests : IDisposable
{
    private readonly string _updates = Path.Combine(Env.RepoRoot, "stubs", ".state", "updates");

    public UpdateTests()
    {
        Directory.CreateDirectory(_updates);
    }

    public void Dispose() => Directory.Delete(_updates, true);

    /// <summary>
    /// The update-info type isn't referenced here, so the untyped task is awaited and its Result
    /// and string properties are read by reflection.
    /// </summary>
    private static async Task<(string Version, string Changelog, string DownloadUrl)?> FetchAsync()
    {
        var task = (Task)App.Call("FetchUpdateInfoAsync")!;
        await task;
        var info = task.GetType().GetProperty("Result")!.GetValue(task);
        if (info == null) return null;
        string Prop(string name) => (string)info.GetType().GetProperty(name)!.GetValue(info)!;
        return (Prop("Version"), Prop("Changelog"), Prop("DownloadUrl"));
    }

    private static bool IsNewer(string remote) => (bool)App.Call("IsNewerVersion", remote, "1.12.4")!;

    [Fact]
    public async Task A_newer_version_json_is_offered_with_changelog_and_url()
    {
        File.WriteAllText(Path.Combine(_updates, "version.json"),
            "{\"version\":\"1.13.0\",\"changelog\":\"Faster widget\",\"downloadUrl\":\"https://drasato.example/dl/1.13.0\"}");
        var info = await FetchAsync();
        Assert.Equal(("1.13.0", "Faster widget", "https://drasato.example/dl/1.13.0"), info);
        Assert.True(IsNewer(info!.Value.Version));
    }

    [Fact]
    public async Task Without_a_usable_json_version_the_text_file_is_used()
    {
        // The text version is trimmed. The JSON changelog is dropped once the JSON version is
        // unusable, so changelog and URL come back empty.
        File.WriteAllText(Path.Combine(_updates, "version.txt"), " 1.12.5\n");
        File.WriteAllText(Path.Combine(_updates, "version.json"), "{\"version\":\"\",\"changelog\":\"x\"}");
        Assert.Equal(("1.12.5", "", ""), await FetchAsync());
        File.Delete(Path.Combine(_updates, "version.json"));
        Assert.Equal(("1.12.5", "", ""), await FetchAsync());
    }

    [Fact]
    public async Task Both_files_missing_is_a_failed_check()
    {
        Assert.Null(await FetchAsync());
    }

    [Fact]
    public void Version_rules()
    {
        Assert.Equal(new Version(1, 13, 0), Program.ParseVersion(" v1.13.0 "));
        // Each comparison is against 1.12.4, and parts compare as numbers, so 1.12.10 is newer.
        // 1.12 lacks a third part and counts as older, and an unparsable string is never newer.
        Assert.True(IsNewer("1.12.10"));
        Assert.False(IsNewer("1.12"));
        Assert.False(IsNewer("1.12.4"));
        Assert.False(IsNewer("latest"));
    }
}
