/*
 * The program that starts a host, with optional arguments and working directory.
 */
namespace AiRuntimeReview.Contracts;

public sealed record RuntimeHostDescriptor
{
    public required string FileName { get; init; }
    public string? Arguments { get; init; }
    public string? WorkingDirectory { get; init; }
}
