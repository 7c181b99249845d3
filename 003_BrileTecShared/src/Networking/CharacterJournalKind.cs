/*
 * Journal entry kinds numbered from 1, so a zero byte matches no named kind.
 */
namespace BrileTec.Shared.Networking;

public enum CharacterJournalKind : byte
{
    Decision = 1,
    Quest = 2,
    Wave = 3,
    Governance = 4,
    Progression = 5
}
