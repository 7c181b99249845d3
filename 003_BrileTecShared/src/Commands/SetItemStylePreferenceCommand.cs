using System.Text.Json;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Sets the requested style preference for one item template.
/// </summary>
/// <param name="PlayerId">Player changing the preference.</param>
/// <param name="ItemTemplateId">Item template to update.</param>
/// <param name="PrimaryStyleIndex">Requested primary style, or <see langword="null"/> for none.</param>
/// <param name="SecondaryStyleIndex">Requested secondary style, or <see langword="null"/> for none.</param>
public readonly record struct SetItemStylePreferenceCommand(
    int PlayerId,
    int ItemTemplateId,
    byte? PrimaryStyleIndex,
    byte? SecondaryStyleIndex);
