/*
 * Immutable value holding a player id and item template id, equal when both ids match.
 */
namespace BrileTec.Shared.Commands;

public readonly record struct SwapStylePreferenceCommand(int PlayerId, int ItemTemplateId);
