/*
 * Declares a System.Text.Json source-generated serializer context for the runtime review contract
 * types, so they can be turned into and read from JSON using metadata generated at compile time.
 * The generator fills in the body of the partial class, and callers pass the context or its type
 * info to JsonSerializer.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

// These options apply to every listed type: output is indented, null properties are left out when
// writing, and property names become camelCase. A type gets generated metadata only if it is
// listed here. That is why the IReadOnlyList forms, string[] and JsonObject appear as separate
// entries, and a new contract type must be added to this list.
[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
[JsonSerializable(typeof(JsonObject))]
public sealed partial class AiRuntimeReviewJsonContext : JsonSerializerContext;
