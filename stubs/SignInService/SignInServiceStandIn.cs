// Stand-in for the Talnodor sign-in service that Galtarex.Accounts redeems device pairing codes
// against (POST {base}device/exchange, body {"code":"..."}). The service is not part of this
// repository. This loopback HttpListener on 127.0.0.1 knows only the codes paired with a session
// through Pair (a test, or --pair on the command line): a paired code is redeemed once for its
// session, and any other code is refused. It issues no codes of its own.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SignInService;

public sealed class SignInServiceStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, PairedSession> _paired = new(StringComparer.Ordinal);
    private readonly Task _loop;

    /// <summary>Listens on 127.0.0.1 at the given port; 0 picks a free one.</summary>
    public SignInServiceStandIn(int port = 0)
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

    /// <summary>Pairs <paramref name="code"/> with a session, as signing in on the service's page would.</summary>
    public void Pair(string code, string userId, string displayName, DateTime expiresUtc)
    {
        lock (_paired)
            _paired[code] = new PairedSession(userId, displayName, expiresUtc);
    }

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
            context.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var path = request.Url?.AbsolutePath.TrimEnd('/');
        if (path == "/device" && request.HttpMethod == "GET")
            return (200, "This sign-in stand-in issues no pairing codes; codes are paired by whoever runs it.");
        if (path != "/device/exchange") return (404, Refusal("not found"));
        if (request.HttpMethod != "POST") return (405, Refusal("use POST"));
        string? code;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            code = document.RootElement.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() : null;
        }
        catch (JsonException) { return (400, Refusal("the request is not JSON")); }
        PairedSession? session;
        lock (_paired)
        {
            // A code is redeemed once.
            if (code is null || !_paired.Remove(code, out session))
                return (400, Refusal("unknown or already used pairing code"));
        }
        return (200, JsonSerializer.Serialize(session, Json));
    }

    private static string Refusal(string message) => JsonSerializer.Serialize(new { message }, Json);

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop.ConfigureAwait(false);
    }

    private sealed record PairedSession(string UserId, string DisplayName, DateTime ExpiresUtc);
}
