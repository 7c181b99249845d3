/*
 * Declares a source-generated System.Text.Json context that supplies compile-time serialization
 * metadata for the runtime review contract types, their read-only list forms, string arrays and
 * raw JsonObject values, so callers can serialize through its generated type info rather than
 * through reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

// These options apply to every registered type: null-valued properties are left out when writing,
// property names become camelCase (a property named DisplayName is written as displayName), and
// output is indented. Collection shapes serialized at the top level, such as
// IReadOnlyList<RuntimeAnnotation>, need their own registration below.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = true)]
[JsonSerializable(typeof(RuntimeWindowCaptureCapability))]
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
[JsonSerializable(typeof(IReadOnlyList<RuntimeAnnotation>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCommandDescriptor>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCapturePreset>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeEventRecord>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCaptureSummary>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(JsonObject))]
public sealed partial class AiRuntimeReviewJsonContext : JsonSerializerContext;
