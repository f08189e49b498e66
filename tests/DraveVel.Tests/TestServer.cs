using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraveVel.Tests;

/// <summary>
/// A small HTTP server on a free loopback port that answers each request with what the test's
/// handler returns (a string as JSON or HTML, bytes as they are, a 3xx body as the Location), and
/// records the requests it saw.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, object Body)> _handler;

    public string Url { get; }
    private readonly List<string> _requests = [];

    /// <summary>The requests so far, "METHOD /path", as a copy that later requests leave alone.</summary>
    public List<string> Requests
    {
        get { lock (_requests) return [.. _requests]; }
    }

    public TestServer(Func<HttpListenerRequest, string, (int Status, object Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        lock (_requests) _requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath);
        var (status, reply) = _handler(context.Request, body);
        var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes((string)reply);
        context.Response.StatusCode = status;
        if (status is >= 300 and < 400) context.Response.RedirectLocation = (string)reply;
        context.Response.ContentType = reply is byte[] ? "application/octet-stream"
            : ((string)reply).StartsWith("<") ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        try
        {
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client stopped reading, as it may for a body it refuses.
        }
    }

    public void Dispose() => _listener.Close();
}
