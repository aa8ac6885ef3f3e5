using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WordPeek.Tests;

/// <summary>
/// A local HTTP server for the tests: it answers each request through Handler and keeps what
/// arrived. Settings.Server points at it, with a trailing '/' that Sync.Server drops.
/// </summary>
sealed class TestServer : IDisposable
{
    public sealed record Call(string Method, string Path, string? Cookie, string Body);

    readonly HttpListener listener = new();
    public readonly List<Call> Calls = new();
    /// <summary>From the call to the status and JSON body of the answer.</summary>
    public Func<Call, (int Status, string Json)> Handler = _ => (200, "{}");

    public TestServer(string? token = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(url);
        listener.Start();
        Settings.Shared.Server = url;
        Settings.Shared.Token = token;
        _ = Serve();
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var call = new Call(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["Cookie"], await reader.ReadToEndAsync());
            lock (Calls) Calls.Add(call);
            var (status, json) = Handler(call);
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
