/*
 * Lists four world resident roles, and the attribute makes System.Text.Json read and write them by
 * name rather than by number.
 */
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData.Scenario;

[JsonConverter(typeof(JsonStringEnumConverter<WorldResidentRole>))]
public enum WorldResidentRole
{
    Gatherer,
    Steward,
    Courier,
    Guard
}
