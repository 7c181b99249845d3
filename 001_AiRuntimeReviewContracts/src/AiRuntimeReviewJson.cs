/*
 * Builds one shared JsonSerializerOptions that starts from the source-generated context's settings
 * and resolves type metadata from that context first, falling back to reflection only for types
 * the context does not describe, since Combine asks each resolver in order.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace AiRuntimeReview.Contracts;

public static class AiRuntimeReviewJson
{
    public static readonly JsonSerializerOptions SerializerOptions = CreateOptions();

    /// <summary>
    /// Silences the trimming and AOT warnings caused by creating DefaultJsonTypeInfoResolver, which
    /// relies on reflection.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026:RequiresUnreferencedCode",
        Justification = "Intentional reflection fallback for consumer-local types; see XML doc on AiRuntimeReviewJson.")]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "AOT",
        "IL3050:RequiresDynamicCode",
        Justification = "Intentional reflection fallback for consumer-local types; see XML doc on AiRuntimeReviewJson.")]
    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions(AiRuntimeReviewJsonContext.Default.Options)
        {
            TypeInfoResolver = JsonTypeInfoResolver.Combine(
                AiRuntimeReviewJsonContext.Default,
                new DefaultJsonTypeInfoResolver()
            )
        };
    }
}
