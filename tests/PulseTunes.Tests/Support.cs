using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MusicNowPlaying;
using Xunit;

// The tests share the stand-in server's state and the program's statics: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PulseTunes.Tests;

/// <summary>Reaches the program's private statics the way its own code calls them.</summary>
internal static class App
{
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// A void method gives null. A missing name fails on the null MethodInfo, and exceptions thrown
    /// by the method arrive wrapped in TargetInvocationException.
    /// </summary>
    public static object? Call(string method, params object?[] args) =>
        typeof(Program).GetMethod(method, Flags)!.Invoke(null, args);

    /// <summary>
    /// The method must return Task&lt;T&gt; itself; any other return type fails the cast.
    /// </summary>
    public static async Task<T> CallAsync<T>(string method, params object?[] args) =>
        await (Task<T>)Call(method, args)!;

    public static T Get<T>(string field) => (T)typeof(Program).GetField(field, Flags)!.GetValue(null)!;

    public static void Set(string field, object? value) => typeof(Program).GetField(field, Flags)!.SetValue(null, value);
}

internal static class Env
{
    public static readonly HttpClient Control = new() { BaseAddress = new Uri("http://127.0.0.1:8077/"), Timeout = TimeSpan.FromSeconds(30) };

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back and released for the
        // caller to bind.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds; generous, since the machine is shared.</summary>
    public static async Task<bool> WaitFor(Func<Task<bool>> condition, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            // An exception from the condition counts as "not yet", so the poll continues, for
            // example while a server is still starting.
            try { if (await condition()) return true; } catch { }
            await Task.Delay(200);
        }
        return false;
    }

    public static async Task<string> Receive(ClientWebSocket ws, int seconds = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var buffer = new byte[1 << 16];
        var sb = new StringBuilder();
        WebSocketReceiveResult result;
        // Reads 64 KiB at a time and appends until the frame marked EndOfMessage, so a message
        // split over several reads comes back whole.
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
            sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        } while (!result.EndOfMessage);
        return sb.ToString();
    }
}

/// <summary>The program's UI thread, one for all tests: Mono's X11 driver does not take a second one well.</summary>
internal static class Ui
{
    /// <summary>
    /// The static initializer runs on first use of Ui, so the thread is started once for the whole
    /// run.
    /// </summary>
    private static readonly Control Anchor = StartUiThread();

    private static Control StartUiThread()
    {
        Control? anchor = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            anchor = new Control();
            anchor.CreateControl();
            // Program's UI fields are set before ready is signalled, so they are in place before
            // StartUiThread continues.
            App.Set("_uiThreadId", Thread.CurrentThread.ManagedThreadId);
            App.Set("_uiAnchor", anchor);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        var uiReady = App.Get<object>("_uiReady");
        // Completes Program's _uiReady through its parameterless TrySetResult, found by name
        // because the field is read as object.
        uiReady.GetType().GetMethod("TrySetResult", Type.EmptyTypes)!.Invoke(uiReady, null);
        return anchor!;
    }

    public static Task<T> OnUi<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>();
        // Awaits inside work resume on the UI thread. Any exception is routed into done instead of
        // escaping the async lambda.
        Anchor.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        return done.Task;
    }

    public static Task OnUi(Action work) => OnUi(() => { work(); return Task.FromResult(0); });
}
