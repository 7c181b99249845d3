namespace StrideVfxForge.Core;

/// <summary>
/// Validation result — error, warning, and suggestion messages each carry an optional authored-spec path.
/// </summary>
public sealed class VfxValidationResult
{
    /// <summary>Gets the validation messages in authored order.</summary>
    public IReadOnlyList<VfxValidationMessage> Messages => _messages;

    /// <summary>Gets a value indicating whether the effect has no error messages. Warnings alone do not make it invalid.</summary>
    public bool IsValid => !_messages.Any(message => message.Severity == VfxValidationSeverity.Error);
    /// <summary>
    /// Messages are only appended, so Messages reflects insertion order; IsValid rescans the list
    /// on every call.
    /// </summary>
    private readonly List<VfxValidationMessage> _messages = new();

    /// <summary>Adds a validation message at the given severity.</summary>
    public void Add(VfxValidationSeverity severity, string code, string message, string? path = null) =>
        _messages.Add(new VfxValidationMessage(severity, code, message, path));
}
