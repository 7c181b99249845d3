/*
 * Describes what a runtime review host offers: its identity, protocol version, the capture modes
 * and command kinds it accepts, per-command and per-preset details, feature flags and auth needs.
 * Members marked required must be set when it is built.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCapabilities
{
    public required string ProtocolVersion { get; init; }
    public required string HostId { get; init; }
    public required string HostKind { get; init; }
    public required string HostName { get; init; }
    public required string[] CaptureModes { get; init; }
    public required string[] CommandKinds { get; init; }
    /// <summary>
    /// Defaults to empty and, unlike most members here, can be reassigned after construction.
    /// </summary>
    public string[] MutatingCommandKinds { get; set; } = [];
    public IReadOnlyList<RuntimeCommandDescriptor> CommandDescriptors { get; init; } = [];
    public IReadOnlyList<RuntimeCapturePreset> CapturePresets { get; init; } = [];
    public bool SupportsSnapshot { get; init; }
    public bool SupportsLayout { get; init; }
    public bool SupportsCommands { get; init; }
    public bool SupportsObservationTokens { get; init; }
    public bool RequiresAuth { get; init; }
    public string? AuthScheme { get; init; }
    public string ArtifactRootPath { get; init; }
    public RuntimeWindowCaptureCapability? WindowCapture { get; init; }
    public JsonObject? Metadata { get; init; }
}
