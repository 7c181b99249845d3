/*
 * Announces a host's base URL to a daemon over HTTP and later withdraws it, by posting the same
 * small JSON object to a register or an unregister endpoint. Registration checks its inputs,
 * throws on any non-success status and returns the daemon's raw response text, while
 * unregistration ignores the outcome. Both methods build the JSON by hand and rely on
 * EscapeJsonString to keep the URL a valid JSON string.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AiRuntimeReview.Contracts;

public static class RuntimeHostRegistration
{
    /// <summary>
    /// Registers this host's base URL with the daemon.
    /// </summary>
    public static async Task<string> RegisterAsync(
        string hostBaseUrl,
        string daemonBaseUrl,
        HttpClient httpClient,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(hostBaseUrl))
            throw new ArgumentException("hostBaseUrl is required.", nameof(hostBaseUrl));
        if (string.IsNullOrWhiteSpace(daemonBaseUrl))
            throw new ArgumentException("daemonBaseUrl is required.", nameof(daemonBaseUrl));
        ArgumentNullException.ThrowIfNull(httpClient);

        var url = daemonBaseUrl.TrimEnd('/') + "/v1/desktop/runtime-hosts/register";
        var body = "{\"baseUrl\":\"" + EscapeJsonString(hostBaseUrl) + "\"}";

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await httpClient.PostAsync(url, content, ct).ConfigureAwait(false);
        // The body is read before the status check so that the refusal message can include the
        // daemon's explanation.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Daemon refused runtime host registration (HTTP {(int)response.StatusCode}): {text}");
        return text;
    }

    /// <summary>Best-effort un-registration; ignores transport errors so
    /// host shutdown isn't blocked by a daemon that already exited.</summary>
    public static async Task UnregisterAsync(
        string hostBaseUrl,
        string daemonBaseUrl,
        HttpClient httpClient,
        CancellationToken ct = default)
    {
        try
        {
            var url = daemonBaseUrl.TrimEnd('/') + "/v1/desktop/runtime-hosts/unregister";
            var body = "{\"baseUrl\":\"" + EscapeJsonString(hostBaseUrl) + "\"}";
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // The status code is never checked. Only exceptions other than cancellation are
            // swallowed, so a cancelled token still reaches the caller.
            using var response = await httpClient.PostAsync(url, content, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort. Daemon may already be down; nothing the host can do.
        }
    }

    private static string EscapeJsonString(string s)
    {
        // Escapes quotes, backslashes and control characters so that the value can sit between the
        // hand-written quotes of the body.
        return System.Text.Json.JsonEncodedText.Encode(s).ToString();
    }
}
