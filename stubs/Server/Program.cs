// Stand-in for the web services the program reaches (update server, Spotify, Twitch, YouTube):
// one ASP.NET Core program. HTTPS on 127.0.0.1:443 for every mapped host name (stubs/hosts),
// plain-HTTP control routes on 127.0.0.1:8077 for the person and the viewers at the other end.
// Usage: dotnet Server.dll <dataDir> <stateDir>   (stateDir holds server.crt / server.key)
using System.Net;
using System.Security.Cryptography.X509Certificates;

string dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
string stateDir = Path.GetFullPath(args.Length > 1 ? args[1] : ".state");
var pem = X509Certificate2.CreateFromPemFile(Path.Combine(stateDir, "server.crt"), Path.Combine(stateDir, "server.key"));
var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(cert));
    k.Listen(IPAddress.Loopback, 8077);
});
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/health", () => "ok").RequireHost("*:8077");
Update.Map(app, dataDir, stateDir, cert);
Spotify.Map(app, dataDir, stateDir, cert);
Twitch.Map(app, dataDir, stateDir, cert);
YouTube.Map(app, dataDir, stateDir, cert);

app.Run();
