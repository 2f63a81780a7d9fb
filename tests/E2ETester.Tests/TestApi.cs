using System.Net;
using System.Net.Sockets;
using System.Text;

namespace E2ETester.Tests;

/// <summary>
/// An HTTP API under test on 127.0.0.1: each request is answered by the handler the test gives,
/// and the requests it received are kept.
/// </summary>
sealed class TestApi : IDisposable
{
    readonly HttpListener listener = new();
    public string BaseUrl { get; }
    public List<(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)> Received { get; } = [];

    public TestApi(Func<HttpListenerRequest, byte[], HttpListenerResponse, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                lock (Received) Received.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers.AllKeys.ToDictionary(k => k!, k => context.Request.Headers[k]!), body.ToArray()));
                try { await handle(context.Request, body.ToArray(), context.Response); context.Response.Close(); } catch { }
            }
        });
    }

    public static async Task Reply(HttpListenerResponse response, int status, string body, string contentType = "application/json")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status; response.ContentType = contentType; response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}
