using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FiveMLauncherAC.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for tests: each request is answered by the handler, and its
/// method, path with query, and body are kept in Requests.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    public sealed record Received(string Method, string PathAndQuery, string Body);

    private readonly HttpListener _listener = new();
    private readonly Func<Received, (int Status, string Body)> _handler;

    public string Url { get; }
    public List<Received> Requests { get; } = new();

    public LoopbackHttpServer(Func<Received, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Port 0 makes the OS choose a free port. The probe is stopped again so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with "/".
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop runs in the background, so the constructor returns at once.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var received = new Received(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, await reader.ReadToEndAsync());
            // Each request is recorded before the handler runs. The lock is there because the loop
            // runs on a pool thread.
            lock (Requests) Requests.Add(received);
            var (status, body) = _handler(received);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            // The length is the UTF-8 byte count, not the character count.
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
