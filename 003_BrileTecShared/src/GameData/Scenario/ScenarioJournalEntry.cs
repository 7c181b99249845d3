/*
 * Mutable scenario journal record holding an id, an ordering value, title and summary text that
 * default to empty, and its unlock condition.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData.Scenario;

public sealed class ScenarioJournalEntry
{
    public int Id { get; set; }
    public int Order { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public ScenarioCondition UnlockWhen { get; set; }
}
