/*
 * Turns a combat profile into a compact JSON body and reads it back, checking it in both
 * directions. Encode validates the record, writes each field in a fixed order with equipment
 * sorted by slot and skills by template id, and rejects output over the byte limit. Decode checks
 * the size and a lowercase hex SHA-256 digest before parsing strict UTF-8 JSON into the record,
 * then runs the same validation. FitsPrivateControlLine separately checks that a string is a
 * single non-empty line within a character limit.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Transfers;

public sealed record PortableCombatProfile(
    int SchemaVersion,
    string ClassId,
    int Level,
    int ActiveWeaponSlot,
    IReadOnlyList<PortableEquipmentRow> Equipment,
    IReadOnlyList<PortableSkillRow> Skills);

public sealed record PortableEquipmentRow(int Slot, int TemplateId, int Quantity, int Durability);
public sealed record PortableSkillRow(int TemplateId, int ProgressPoints, int? ActiveSlot, int? PassiveSlot);

public static class PortableCombatProfileCodec
{
    public const int SchemaVersion = 1;
    public const int MaximumBodyBytes = 8 * 1024;
    public const int MaximumPrivateControlCharacters = 16 * 1024;

    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes, so malformed UTF-8 in Decode raises
    /// DecoderFallbackException instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Web defaults give camelCase names matching Encode's keys; unknown members throw
    /// JsonException, and every constructor parameter must appear in the body, even nullable ones.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    public static byte[] Encode(PortableCombatProfile profile)
    {
        Validate(profile);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", profile.SchemaVersion);
            writer.WriteString("classId", profile.ClassId);
            writer.WriteNumber("level", profile.Level);
            writer.WriteNumber("activeWeaponSlot", profile.ActiveWeaponSlot);
            writer.WriteStartArray("equipment");
            // Sorting makes the bytes depend only on content, not list order, so equal profiles
            // hash to the same digest.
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
                // A missing slot is written as an explicit null so the key is always present,
                // which Decode's required-parameter rule expects.
                if (row.ActiveSlot is { } activeSlot) writer.WriteNumber("activeSlot", activeSlot);
                else writer.WriteNull("activeSlot");
                if (row.PassiveSlot is { } passiveSlot) writer.WriteNumber("passiveSlot", passiveSlot);
                else writer.WriteNull("passiveSlot");
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The length is read only after the writer's using block has disposed and flushed it into
        // the stream.
        if (stream.Length > MaximumBodyBytes) throw new InvalidDataException("Portable avatar exceeds the body limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Reads a body written by Encode. The body must fit the limit, match the bound SHA-256 digest,
    /// be strict UTF-8 JSON with no unknown members, and pass the same validation as Encode;
    /// anything else throws InvalidDataException.
    /// </summary>
    public static PortableCombatProfile Decode(ReadOnlySpan<byte> body, string expectedSha256)
    {
        // Empty bodies and bodies over 8192 bytes are rejected before any hashing or parsing.
        if (body.Length is 0 or > MaximumBodyBytes) throw new InvalidDataException("Portable avatar body size is invalid.");
        // Ordinal comparison means the expected digest must be lowercase hex, as ComputeSha256
        // produces; an uppercase digest fails.
        if (!string.Equals(ComputeSha256(body), expectedSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Portable avatar body does not match its digest.");
        PortableCombatProfile? profile;
        try
        {
            profile = JsonSerializer.Deserialize<PortableCombatProfile>(Utf8.GetString(body), Options);
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            throw new InvalidDataException("Portable avatar body is not valid JSON.", exception);
        }
        // Deserialize returns null for a literal null body; Validate rejects that case.
        Validate(profile!);
        return profile!;
    }

    public static string ComputeSha256(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));
    /// <summary>
    /// Returns false for null, empty, more than 16384 characters, or any carriage return or line
    /// feed.
    /// </summary>
    public static bool FitsPrivateControlLine(string serializedLine) => serializedLine is not null
        && serializedLine.Length is > 0 and <= MaximumPrivateControlCharacters
        && !serializedLine.Contains('\r')
        && !serializedLine.Contains('\n');

    private static void Validate(PortableCombatProfile profile)
    {
        // Duplicate equipment slots or skill template ids fail, as do active or passive slots
        // outside 0 to 19; for example, two skills both in active slot 3 throw, while any number
        // of skills with a null slot pass.
        if (profile is null || profile.SchemaVersion != SchemaVersion
            || string.IsNullOrWhiteSpace(profile.ClassId)
            || profile.ClassId.Length > 64
            || profile.ClassId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))
            || profile.Level <= 0
            || profile.ActiveWeaponSlot is not 0 and not 1
            || profile.Equipment is null || profile.Skills is null
            || profile.Equipment.Any(row => row is null || !Enum.IsDefined((EquipmentSlot)row.Slot)
                || row.TemplateId <= 0 || row.Quantity != 1 || row.Durability < 0)
            || profile.Equipment.Select(row => row.Slot).Distinct().Count() != profile.Equipment.Count
            || profile.Skills.Any(row => row is null || row.TemplateId <= 0 || row.ProgressPoints < 0
                || row.ActiveSlot is < 0 or >= 20 || row.PassiveSlot is < 0 or >= 20)
            || profile.Skills.Select(row => row.TemplateId).Distinct().Count() != profile.Skills.Count
            || DuplicateSlots(profile.Skills.Select(row => row.ActiveSlot))
            || DuplicateSlots(profile.Skills.Select(row => row.PassiveSlot)))
        {
            throw new InvalidDataException("Portable avatar fields or slots are invalid.");
        }
    }

    /// <summary>
    /// Nulls are dropped before counting, so [null, null, 2] gives [2] and returns false, while [1,
    /// 1] returns true.
    /// </summary>
    private static bool DuplicateSlots(IEnumerable<int?> slots)
    {
        var values = slots.Where(slot => slot is not null).ToArray();
        return values.Distinct().Count() != values.Length;
    }
}
