/*
 * Turns an ordered command into a small, versioned description for diagnostics that names its type
 * and tick but never carries its contents. Project checks the caller's API version, then the
 * catalog, then unwraps one level of conversation guard, then marks the two portable-profile
 * commands as private. Any failure along the way becomes a refused projection with a fixed code.
 */
using System;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Bounded diagnostic view of an ordered command: its type name and tick, never its payload.
/// Portable private handles are redacted, and a guarded command inherits its inner command's refusal or redaction.
/// </summary>
public sealed record SimulationCommandDiagnosticProjection(
    int ApiVersion,
    SimulationCommandDiagnosticDisposition Disposition,
    int? Tick,
    string CommandType,
    string Code)
{
    public bool MaySerializePayload => Disposition == SimulationCommandDiagnosticDisposition.Ordinary;
}

public static class SimulationCommandDiagnostics
{
    public const int ApiVersion = 1;

    public static SimulationCommandDiagnosticProjection Project(
        object command,
        int expectedApiVersion = ApiVersion)
    {
        if (expectedApiVersion != ApiVersion)
        {
            return Refused("diagnostic_api_incompatible");
        }
        // Both tests are needed: the runtime type must be an ICommand so its Tick can be read, and
        // it must be listed in the catalog by exact type.
        if (command is not ICommand ordered || !SimulationCommandCatalog.Contains(command.GetType()))
        {
            return Refused("diagnostic_command_unavailable");
        }

        try
        {
            if (command.GetType() == typeof(ConversationGuardedInputCommand))
            {
                var inner = ((ConversationGuardedInputCommand)command).Inner;
                // Refusing a guard around another guard limits the recursion below to one level.
                if (inner is null
                    || inner.GetType() == typeof(ConversationGuardedInputCommand)
                    || !SimulationCommandCatalog.Contains(inner.GetType()))
                {
                    return Refused("diagnostic_guard_refused");
                }
                var innerProjection = Project(inner, expectedApiVersion);
                // A refused or private inner result is returned as is, so the output then names
                // the inner type, for example ImportPortableCombatProfileCommand with the redacted
                // code. An ordinary inner result lets the guard itself be projected with its own
                // tick and name.
                if (!innerProjection.MaySerializePayload)
                {
                    return innerProjection;
                }
            }

            var privateHandle = command.GetType() == typeof(ImportPortableCombatProfileCommand)
                || command.GetType() == typeof(ReservePortableCombatActorCommand);
            var disposition = privateHandle
                ? SimulationCommandDiagnosticDisposition.PrivatePortable
                : SimulationCommandDiagnosticDisposition.Ordinary;
            return new SimulationCommandDiagnosticProjection(
                ApiVersion,
                disposition,
                ordered.Tick,
                command.GetType().Name,
                privateHandle ? "portable_private_payload_redacted" : "ordinary");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Refused("diagnostic_command_refused");
        }
    }

    internal static SimulationCommandDiagnosticProjection Refused(string code) =>
        new(ApiVersion, SimulationCommandDiagnosticDisposition.Refused, null, string.Empty, code);
}
