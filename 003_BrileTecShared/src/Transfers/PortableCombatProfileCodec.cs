/*
 * Turns a combat profile into a deterministic JSON byte body after checking every field, and
 * offers helpers to hash that body and to test whether a serialized line fits one private control
 * line. Encode calls Validate first, so a bad profile never reaches the writer, then writes
 * properties by hand in a fixed order with rows sorted, and enforces the byte limit on the
 * finished buffer.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Transfers;

public static class PortableCombatProfileCodec
{
    public const int SchemaVersion = 1;
    public const int MaximumBodyBytes = 8 * 1024;
    public const int MaximumPrivateControlCharacters = 16 * 1024;

    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    public static byte[] Encode(PortableCombatProfile profile)
    {
        Validate(profile);
        using var stream = new MemoryStream();
        // The writer sits in its own using block so it is disposed, and its buffered output
        // flushed to the stream, before stream.Length is read below.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", profile.SchemaVersion);
            writer.WriteString("classId", profile.ClassId);
            writer.WriteNumber("level", profile.Level);
            writer.WriteNumber("activeWeaponSlot", profile.ActiveWeaponSlot);
            writer.WriteStartArray("equipment");
            // Sorting equipment by slot and skills by template id makes the same profile encode to
            // the same bytes whatever the list order, so ComputeSha256 over two encodings agrees.
            foreach (var row in profile.Equipment.OrderBy(row => row.Slot))
            {
                writer.WriteStartObject();
                writer.WriteNumber("slot", row.Slot);
                writer.WriteNumber("templateId", row.TemplateId);
                writer.WriteNumber("quantity", row.Quantity);
                writer.WriteNumber("durability", row.Durability);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteStartArray("skills");
            foreach (var row in profile.Skills.OrderBy(row => row.TemplateId))
            {
                writer.WriteStartObject();
                writer.WriteNumber("templateId", row.TemplateId);
                writer.WriteNumber("progressPoints", row.ProgressPoints);
                // Empty slots are written as explicit nulls, so every skill object has the same
                // four properties.
                if (row.ActiveSlot is { } activeSlot)
                    writer.WriteNumber("activeSlot", activeSlot);
                else writer.WriteNull("activeSlot");
                if (row.PassiveSlot is { } passiveSlot)
                    writer.WriteNumber("passiveSlot", passiveSlot);
                else writer.WriteNull("passiveSlot");
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // A 9000-byte body throws here rather than being truncated.
        if (stream.Length > MaximumBodyBytes) throw new InvalidDataException("Portable avatar exceeds the body limit.");
        return stream.ToArray();
    }

    public static string ComputeSha256(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));

    public static bool FitsPrivateControlLine(string serializedLine) =>
        serializedLine is not null &&
        serializedLine.Length is > 0 and <= MaximumPrivateControlCharacters &&
        !serializedLine.Contains('\r') && !serializedLine.Contains('\n');

    private static void Validate(PortableCombatProfile? profile)
    {
        // A null profile makes the first test null, which fails the pattern and falls through to
        // the throw. The null-row checks come before the Distinct counts and && short-circuits, so
        // row.Slot is never read on a null row.
        if (profile?.SchemaVersion is SchemaVersion &&
            !string.IsNullOrWhiteSpace(profile.ClassId) &&
            profile.ClassId.Length <= 64 &&
            !profile.ClassId.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) &&
            profile.Level > 0 &&
            profile.ActiveWeaponSlot is 0 or 1 &&
            profile.Equipment is not null && profile.Skills is not null &&
            !profile.Equipment.Any(row => row is null || !Enum.IsDefined((EquipmentSlot)row.Slot) ||
                row.TemplateId <= 0 || row.Quantity != 1 || row.Durability < 0) &&
            profile.Equipment.Select(row => row.Slot).Distinct().Count() == profile.Equipment.Count &&
            !profile.Skills.Any(row => row is null || row.TemplateId <= 0 || row.ProgressPoints < 0) &&
            profile.Skills.Select(row => row.TemplateId).Distinct().Count() == profile.Skills.Count &&
            !DuplicateSlots(profile.Skills.Select(row => row.ActiveSlot)) &&
            !DuplicateSlots(profile.Skills.Select(row => row.PassiveSlot))) return;
        throw new InvalidDataException("Portable avatar fields or slots are invalid.");
    }

    private static bool DuplicateSlots(IEnumerable<int?> slots)
    {
        // Unassigned slots are dropped first, so several null slots never count as duplicates: [1,
        // null, 1] keeps [1, 1], whose one distinct value differs from length 2, giving true.
        var values = slots.Where(slot => slot.HasValue).ToArray();
        return values.Distinct().Count() != values.Length;
    }
}
