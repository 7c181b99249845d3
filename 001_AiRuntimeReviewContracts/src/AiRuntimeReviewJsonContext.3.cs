/*
 * Declares the source-generation context whose generated metadata serializes the protocol's
 * contract types, their read-only lists, string arrays and JsonObject without reflection.
 * AiRuntimeReviewJson copies these options and puts this context ahead of a reflection resolver,
 * so types it does not cover fall through to reflection.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

// These settings become the context's Options: null properties are left out when writing, names
// are camelCased (ProtocolVersion is written as protocolVersion), and output is indented. A
// contract type that cannot be reached from the listed types is served by the reflection fallback
// unless it gets its own entry.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = true)]
[JsonSerializable(typeof(RuntimeCapabilities))]
[JsonSerializable(typeof(RuntimeClientState))]
[JsonSerializable(typeof(RuntimeLayoutSnapshot))]
[JsonSerializable(typeof(RuntimeMeasurementSnapshot))]
[JsonSerializable(typeof(RuntimeCaptureRequest))]
[JsonSerializable(typeof(RuntimeCaptureResult))]
[JsonSerializable(typeof(RuntimeArtifactBundle))]
[JsonSerializable(typeof(RuntimeCommandDescriptor))]
[JsonSerializable(typeof(RuntimeCapturePreset))]
[JsonSerializable(typeof(RuntimeEventRecord))]
[JsonSerializable(typeof(RuntimeCaptureSummary))]
[JsonSerializable(typeof(RuntimeCommandRequest))]
[JsonSerializable(typeof(RuntimeCommandResult))]
[JsonSerializable(typeof(RuntimeSnapshotEnvelope))]
[JsonSerializable(typeof(RuntimeHostDescriptor))]
[JsonSerializable(typeof(RuntimeRect))]
[JsonSerializable(typeof(RuntimeAnnotation))]
[JsonSerializable(typeof(RuntimeWindowCaptureCapability))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeAnnotation>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCommandDescriptor>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCapturePreset>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeEventRecord>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCaptureSummary>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
public sealed partial class AiRuntimeReviewJsonContext : JsonSerializerContext
{
}
