namespace AiRuntimeReview.Contracts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCapabilities))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeClientState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeLayoutSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeMeasurementSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCaptureRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCaptureResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeArtifactBundle))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCommandDescriptor))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCapturePreset))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeEventRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCaptureSummary))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCommandRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeCommandResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeSnapshotEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeHostDescriptor))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeRect))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeAnnotation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AiRuntimeReview.Contracts.RuntimeWindowCaptureCapability))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::AiRuntimeReview.Contracts.RuntimeAnnotation>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::AiRuntimeReview.Contracts.RuntimeCommandDescriptor>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::AiRuntimeReview.Contracts.RuntimeCapturePreset>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::AiRuntimeReview.Contracts.RuntimeEventRecord>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::AiRuntimeReview.Contracts.RuntimeCaptureSummary>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.String[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    public sealed partial class AiRuntimeReviewJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
