/*
 * Declares immutable records for portable combat results: import outcome, journal precommit
 * identities with SHA-256 strings, and actor reservation outcome, each carrying a code plus tick
 * and identifiers.
 */
namespace BrileTec.Simulation.Core;

public sealed record PortableCombatImportResult(bool Applied, string Code, int AppliedTick, string PayloadSha256);
public sealed record PortableCombatJournalPrecommit(int JournalSchema, Guid CommitId, Guid AdmissionId, string IntentSha256, string EnrolledScopeSha256, string DurableRecordSha256);
public sealed record PortableCombatActorReservationResult(bool Reserved, string Code, int ReservedTick, int PlayerId, Guid ReservationId);
