/*
 * Immutable snapshot of an inference setup and model, with its status, call and failure counts,
 * and last success time.
 */
namespace GameAgent.Abstractions;

public sealed record AgentInferenceHealth(
	AgentInferenceConfiguration Configuration,
	string Model,
	string Status,
	long Calls,
	long Failures,
	DateTimeOffset? LastSuccessUtc);
