/*
 * Holds a player's handover mode and note, and Validate rejects values that are not allowed.
 */
using System;

namespace BrileTec.Shared.Automation
{
    public sealed record PlayerHandoverPreferences
    {
        public const int MaximumNoteLength = 200;

        public PlayerHandoverMode Mode { get; init; } = PlayerHandoverMode.Balanced;

        public string Note { get; init; } = "";

        public void Validate()
        {
            // Rejects a mode outside the enum's defined values, a null note set through init, or a
            // note longer than 200 characters.
            if (!Enum.IsDefined<PlayerHandoverMode>(Mode) || Note == null || Note.Length > MaximumNoteLength)
                throw new ArgumentException("Invalid player handover preferences.");

            foreach (char character in Note)
            {
                // Line breaks and tabs are control characters, so any of them fails validation.
                if (char.IsControl(character))
                    throw new ArgumentException("The handover note must be one line.");
            }
        }
    }
}
