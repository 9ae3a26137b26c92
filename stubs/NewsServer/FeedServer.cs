// Stand-in for the news site's feed server: answers GET /api/feed?site=&section=&page=&size= on 127.0.0.1
// from a data file of sample articles ({"site", "sections": {route: [article]}, "fail": [route]}).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NewsServer;

public sealed class FeedServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly JsonObject data;

    /// <summary>The address the app's feed setting points at, e.g. http://127.0.0.1:5123</summary>
    public string Url { get; }

    /// <summary>One line per request: "GET /api/feed?... -> 200 (15)".</summary>
    public List<string> Log { get; } = new();

    public event Action<string>? Logged;

    public FeedServer(string dataPath, int port = 0)
    {
        data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            var (status, body, count) = Answer(context.Request);
            var line = $"GET {context.Request.Url!.PathAndQuery} -> {status}" + (count is int n ? $" ({n})" : "");
            lock (Log) Log.Add(line);
            Logged?.Invoke(line);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    (int Status, string Body, int? Count) Answer(HttpListenerRequest request)
    {
        var q = request.QueryString;
        if (request.Url!.AbsolutePath != "/api/feed" || q["site"] != (string?)data["site"])
            return (404, "{\"error\":\"not found\"}", null);
        if (string.IsNullOrEmpty(q["section"]) || !int.TryParse(q["page"], out var page) || page < 1
            || !int.TryParse(q["size"], out var size) || size < 1)
            return (400, "{\"error\":\"section, page and size are needed\"}", null);
        if (data["fail"]?.AsArray().Any(s => (string?)s == q["section"]) == true)
            return (500, "{\"error\":\"feed unavailable\"}", null);

        var articles = data["sections"]?[q["section"]!]?.AsArray() ?? new JsonArray();
        var slice = articles.Skip((page - 1) * size).Take(size).ToList();
        return (200, JsonSerializer.Serialize(slice), slice.Count);
    }

    public void Dispose() => listener.Close();
}
