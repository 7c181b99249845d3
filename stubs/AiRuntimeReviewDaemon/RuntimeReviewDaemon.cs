// Stand-in for the AI runtime review daemon, the desktop service that runtime hosts register with
// (POST {daemon}/v1/desktop/runtime-hosts/register and .../unregister, body {"baseUrl":"..."}).
// The daemon is not part of this repository; this loopback HTTP listener answers those two paths
// and keeps the registered base URLs.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AiRuntimeReviewDaemon;

public sealed class RuntimeReviewDaemon : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _hosts = new(StringComparer.Ordinal);
    private readonly Task _loop;

    /// <summary>Listens on 127.0.0.1 at the given port; 0 picks a free one.</summary>
    public RuntimeReviewDaemon(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public IReadOnlyCollection<string> RegisteredHosts { get { lock (_hosts) return _hosts.ToArray(); } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/');
        bool register = path == "/v1/desktop/runtime-hosts/register";
        if (!register && path != "/v1/desktop/runtime-hosts/unregister") return (404, Error("not_found"));
        if (request.HttpMethod != "POST") return (405, Error("method_not_allowed"));
        string? baseUrl;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            baseUrl = document.RootElement.TryGetProperty("baseUrl", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }
        catch (JsonException) { return (400, Error("invalid_json")); }
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return (400, Error("invalid_base_url"));
        int count;
        lock (_hosts)
        {
            if (register) _hosts.Add(baseUrl!); else _hosts.Remove(baseUrl!);
            count = _hosts.Count;
        }
        return (200, JsonSerializer.Serialize(new { registered = register, baseUrl, hosts = count }));
    }

    private static string Error(string code) => JsonSerializer.Serialize(new { error = code });

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop.ConfigureAwait(false);
    }
}
