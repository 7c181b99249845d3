/*
 * Checks the runtime review contracts as JSON and a daemon over HTTP. Each record must serialize
 * with the shared options to camel-case text that leaves out null members and reads back equal.
 * Omitted fields must read back with their defaults. The protocol check must accept a same-major
 * or empty version and refuse another major or a version with no minor. A host must be able to
 * register with a live daemon, unregister, and be refused for a malformed URL.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AiRuntimeReview.Contracts;
using AiRuntimeReviewDaemon;

namespace AiRuntimeReview.Contracts.Tests;

public class ContractsTests
{
    /// <summary>
    /// Serializes with the shared options, reads the text back, and checks that the copy serializes
    /// to identical text. A converter that loses or reshapes data then fails here even where the
    /// record's own Equals would not show it. The JSON is handed out for text checks.
    /// </summary>
    private static T RoundTrip<T>(T value, out string json)
    {
        json = JsonSerializer.Serialize(value, AiRuntimeReviewJson.SerializerOptions);
        var back = JsonSerializer.Deserialize<T>(json, AiRuntimeReviewJson.SerializerOptions)!;
        Assert.Equal(json, JsonSerializer.Serialize(back, AiRuntimeReviewJson.SerializerOptions));
        return back;
    }

    [Fact]
    public void ContractsRoundTripCamelCaseWithoutNulls()
    {
        // A fixed UTC instant keeps the serialized timestamps, and so the text comparisons, the
        // same on every run.
        var at = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var capture = new RuntimeCaptureRequest("cap-1", RuntimeCaptureModes.WindowSelf, at, "/tmp/out");
        Assert.Equal(capture, RoundTrip(capture, out var json));
        // The space after the colon comes from indented writing in the shared options; the mode is
        // written as its string constant.
        Assert.Contains("\"captureMode\": \"window-self\"", json);
        // The request was built without options, so that member must be left out rather than
        // written as null.
        Assert.DoesNotContain("options", json);

        var command = new RuntimeCommandRequest { ProtocolVersion = RuntimeProtocol.CurrentVersion, Kind = RuntimeCommandKinds.WindowSelfSnapshot, Args = new JsonObject { ["scale"] = 2 } };
        // Args is free-form JSON; reading 2 back through the node's int conversion shows the
        // number survives as a number.
        Assert.Equal(2, (int)RoundTrip(command, out json).Args!["scale"]!);
        Assert.DoesNotContain("observationToken", json);

        var result = new RuntimeCommandResult { Kind = command.Kind, Status = "ok", StartedAtUtc = at, CompletedAtUtc = at, ArtifactPaths = ["a.png", "b.json"] };
        // Collection equality checks both paths and their order after the round trip.
        Assert.Equal(["a.png", "b.json"], RoundTrip(result, out json).ArtifactPaths);
        Assert.DoesNotContain("errorCode", json);

        var state = new RuntimeClientState
        {
            HostId = "h1", HostKind = "game", HostName = "Arena", CapturedAtUtc = at, ConnectionState = "connected",
            ViewportWidth = 1920, ViewportHeight = 1080, CanvasScale = 1.5, LatestCaptureId = "cap-1",
            LatestCaptureSummary = new RuntimeCaptureSummary { RequestId = "cap-1", CaptureMode = "window", Status = "ok", RequestedAtUtc = at, CapturedAtUtc = at }
        };
        Assert.Equal(state, RoundTrip(state, out json));
        Assert.Contains("\"viewportWidth\": 1920", json);
        Assert.DoesNotContain("canvasOffsetX", json);
        // Beyond the single missing offset, no member anywhere in the state's text may be written
        // as null.
        Assert.DoesNotContain("null", json);
    }

    [Fact]
    public void OmittedFieldsReadBackWithTheirDocumentedDefaults()
    {
        T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, AiRuntimeReviewJson.SerializerOptions)!;
        // Each read uses a minimal or empty object, so the values checked are the defaults the
        // types supply, not parsed ones.
        Assert.Equal(1.0, Read<RuntimeLayoutSnapshot>("{}").DpiScale);
        var annotation = Read<RuntimeAnnotation>("{\"id\":\"a\"}");
        Assert.Equal(("other", "medium"), (annotation.Source, annotation.Importance));
        Assert.Equal("", Read<RuntimeArtifactBundle>("{}").RawImagePath);
        Assert.Empty(Read<RuntimeCommandResult>("{\"kind\":\"k\"}").ArtifactPaths);
        // CapturedAtUtc has no fixed default: an omitted value reads as a recent time, so the
        // check compares against the clock with a minute of slack.
        Assert.True(Read<RuntimeClientState>("{}").CapturedAtUtc > DateTimeOffset.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void ProtocolAcceptsSameMajorOnly()
    {
        Assert.True(RuntimeProtocol.IsCompatible("1.0", out _));
        Assert.False(RuntimeProtocol.IsCompatible("2.0", out var reason));
        Assert.Contains("major 2", reason);
        // A version without a minor part is refused as malformed rather than matched on its major.
        Assert.False(RuntimeProtocol.IsCompatible("1", out reason));
        Assert.Contains("major.minor", reason);
        // An undeclared version is the legacy consumer the policy keeps working.
        Assert.True(RuntimeProtocol.IsCompatible("", out reason));
        Assert.Contains("legacy", reason);
    }

    [Fact]
    public async Task HostRegistersAndUnregistersWithDaemon()
    {
        // Using declarations dispose in reverse order, so the HttpClient goes before the daemon is
        // disposed asynchronously.
        await using var daemon = new RuntimeReviewDaemon();
        using var http = new HttpClient();
        var body = await RuntimeHostRegistration.RegisterAsync("http://127.0.0.1:5071", daemon.BaseUrl, http);
        Assert.Contains("\"registered\":true", body);
        // The daemon keeps the exact URL it was given.
        Assert.Equal(["http://127.0.0.1:5071"], daemon.RegisteredHosts);

        await RuntimeHostRegistration.UnregisterAsync("http://127.0.0.1:5071", daemon.BaseUrl, http);
        Assert.Empty(daemon.RegisteredHosts);

        // A host URL that is not a URL is refused by the daemon with HTTP 400, surfaced as an
        // InvalidOperationException whose message carries the status.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => RuntimeHostRegistration.RegisterAsync("no url", daemon.BaseUrl, http));
        Assert.Contains("HTTP 400", refused.Message);
    }
}
