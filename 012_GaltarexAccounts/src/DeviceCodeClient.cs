using System.Net.Http.Json;
using System.Text.Json;

namespace Galtarex.Accounts;

/// <summary>
/// The sign-in service's device-code exchange: the player gets a pairing code at
/// <see cref="DeviceCodeWebUrl"/> and types it here; <see cref="ExchangeAsync"/> redeems it
/// (<c>POST {base}device/exchange {"code": …}</c>) for a session. Every outcome, a refusal, a
/// network fault or a cancel, comes back as a <see cref="ExchangeResult.Failure"/>.
/// </summary>
public sealed class DeviceCodeClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string NotConfigured = "no sign-in service is configured (set GALTAREX_ACCOUNTS_URL)";

    private readonly Uri? _base;
    private readonly HttpClient _http;

    public DeviceCodeClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        if (Uri.TryCreate(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute, out var parsed)
            && parsed.Scheme is "http" or "https")
            _base = parsed;
        // A handler passed in is not disposed with this client; the caller keeps it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>The page where a pairing code is issued.</summary>
    public string DeviceCodeWebUrl => _base is null ? $"({NotConfigured})" : new Uri(_base, "device").ToString();

    public async Task<ExchangeResult> ExchangeAsync(string code, CancellationToken cancellationToken = default)
    {
        if (_base is null)
            return new ExchangeResult.Failure(NotConfigured);
        var trimmed = code.Trim();
        if (trimmed.Length == 0)
            return new ExchangeResult.Failure("enter the pairing code first");
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_base, "device/exchange"),
                new { code = trimmed }, Json, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var refusal = await ReadAsync<Refusal>(response, cancellationToken).ConfigureAwait(false);
                // A refusal body that isn't JSON or has no message gives the status code instead,
                // e.g. "the sign-in service answered 403".
                return new ExchangeResult.Failure(refusal?.Message is { Length: > 0 } message
                    ? message
                    : $"the sign-in service answered {(int)response.StatusCode}");
            }
            var session = await ReadAsync<TalnodorSession>(response, cancellationToken).ConfigureAwait(false);
            // A 2xx reply still fails when the session has no user id.
            return session is { UserId.Length: > 0 }
                ? new ExchangeResult.Success(session)
                : new ExchangeResult.Failure("the sign-in service sent an unreadable session");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancel lands here. The 15-second timeout also throws a
            // TaskCanceledException, but with the token unset it falls to the next handler.
            return new ExchangeResult.Failure("sign-in cancelled");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new ExchangeResult.Failure($"could not reach the sign-in service: {exception.Message}");
        }
    }

    public void Dispose() => _http.Dispose();

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Refusal(string? Message);

    /// <summary>What a redemption came to.</summary>
    public abstract record ExchangeResult
    {
        private ExchangeResult()
        {
        }

        public sealed record Success(TalnodorSession Session) : ExchangeResult;

        public sealed record Failure(string Message) : ExchangeResult;
    }
}
