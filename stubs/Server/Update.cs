// Stand-in for the update server (drasato.example): serves updates/version.json and version.txt,
// read on every request from <stateDir>/updates/ when that folder exists (a tester offering another
// version), else from <dataDir>/updates/; plus a tiny widget settings page.
using System.Net;
using System.Security.Cryptography.X509Certificates;

static class Update
{
    public static void Map(WebApplication app, string dataDir, string stateDir, X509Certificate2 cert)
    {
        IResult Serve(string name, string contentType)
        {
            string dir = Path.Combine(stateDir, "updates");
            if (!Directory.Exists(dir)) dir = Path.Combine(dataDir, "updates");
            string path = Path.Combine(dir, name);
            if (!File.Exists(path)) return Results.NotFound();
            return Results.Bytes(File.ReadAllBytes(path), contentType);
        }

        app.MapGet("/updates/version.json", () => Serve("version.json", "application/json"))
            .RequireHost("drasato.example");
        app.MapGet("/updates/version.txt", () => Serve("version.txt", "text/plain; charset=utf-8"))
            .RequireHost("drasato.example");

        // The page the tray program opens for "Configure Widget" (and after a port change, ?port=N).
        app.MapGet("/tools/music-widget-settings/", (int? port) =>
        {
            string address = WebUtility.HtmlEncode($"ws://127.0.0.1:{port ?? 8088}/");
            return Results.Content(
                "<!doctype html><html><head><meta charset=\"utf-8\"><title>Music widget settings</title></head>" +
                "<body><h1>Music widget settings</h1>" +
                $"<p>The widget reads the now-playing feed from <code>{address}</code>.</p>" +
                "<p>Add it to OBS as a Browser Source with that address.</p></body></html>",
                "text/html; charset=utf-8");
        }).RequireHost("drasato.example");
    }
}
