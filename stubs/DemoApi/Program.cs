// STAND-IN, NOT THE BUNDLED DEMO SERVER. A small local API that answers the desktop's demo packages
// (MainViewModel.Demo and DatabaseDemoPackage) at their default base URL http://localhost:5188:
// GET /health answers {"status":"ok"}, POST /echo answers the JSON body it received, GET /denied
// answers 403 and anything else 404. It listens on localhost only, over plain HTTP.
//
//   dotnet run --project stubs/DemoApi -- --port 5188
using System.Net;
using System.Text;

namespace E2ETester.Stubs;

public static class StubDemoApi
{
    public static void Main(string[] args)
    {
        var port = int.Parse(args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault() ?? "5188");
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        Console.WriteLine($"Stand-in demo API at http://localhost:{port}. Ctrl+C stops it.");
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
            var (request, response) = (context.Request, context.Response);
            byte[] body = [];
            switch (request.HttpMethod, request.Url!.AbsolutePath)
            {
                case ("GET", "/health"): body = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}"); break;
                case ("POST", "/echo"):
                    using (var copy = new MemoryStream()) { request.InputStream.CopyTo(copy); body = copy.ToArray(); }
                    break;
                case ("GET", "/denied"): response.StatusCode = 403; break;
                default: response.StatusCode = 404; break;
            }
            if (body.Length > 0) { response.ContentType = "application/json"; response.ContentLength64 = body.Length; response.OutputStream.Write(body); }
            response.Close();
        }
    }
}
