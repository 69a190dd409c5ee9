using System.Net;
using System.Net.Sockets;

// All tests share one OutputBooksManager.json under the test binary's folder and the library's
// static caches, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OutputBooks.Tests;

/// <summary>
/// An HttpListener on a free loopback port that answers every request through respond and
/// records the paths it was asked for.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public int                    Port { get; }
    public string                 Url { get; }
    public List<string>           Requests { get; } = new();

    public TestServer(Action<HttpListenerContext> respond)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{Port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
                respond(context);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
