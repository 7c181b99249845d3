using System;
using System.Buffers.Binary;
using CombatCore.Animation;
using CombatCore.Damage;

namespace BrileTec.Shared.Networking;

// =============================================================================
// ONE-TIME EVENTS
// =============================================================================
// Discrete combat events that happen once: damage, death, healing, etc.
// Events are critical (must arrive) and sent on reliable stream.
// =============================================================================

/// <summary>
/// Compact event payload matching JS format.
/// JS: [event_type:u8][source_id:i32][target_id:i32][value:f32][flags:i32]
/// Total: 17 bytes
/// </summary>
public readonly struct SimulationEventPayload
{
    /// <summary>
    /// Wire layout is a 1-byte event type followed by four little-endian 4-byte fields (source,
    /// target, value, flags), so 1 + 4 * 4 = 17 bytes.
    /// </summary>
    public const int SizeBytes = 17;
    /// <summary>
    /// The same Flags bits mean different things per event type: DamageDealt uses bits 8-11 for
    /// damage type and 12-14 for impact profile, AttackStrike uses bits 16-31 for radius, and
    /// DialogChoiceResolved uses bits 0-27. Read them only through the matching getter.
    /// </summary>
    private const int DamageTypeShift = 8;
    private const int DamageTypeMask = 0x0F << DamageTypeShift;
    private const int DamageImpactProfileShift = 12;
    private const int DamageImpactProfileMask = 0x07 << DamageImpactProfileShift;
    private const int AttackImpactRadiusShift = 16;
    /// <summary>
    /// Radius travels in hundredths of a metre, so 1.5 m is sent as 150.
    /// </summary>
    private const float AttackImpactRadiusUnitsPerMeter = 100f;
    private const int DialogOptionIdShift = 16;
    private const int DialogOutcomeShift = 24;
    private const uint DialogInstanceIdMask = ushort.MaxValue;
    private const uint DialogOptionIdMask = byte.MaxValue;
    private const uint DialogOutcomeMask = 0x0F;
    
    public SimulationEventType EventType { get; }
    public int SourceEntityId { get; }
    public int TargetEntityId { get; }
    public float Value { get; }
    public SimulationEventFlags Flags { get; }

    public SimulationEventPayload(
        SimulationEventType eventType,
        int sourceEntityId,
        int targetEntityId,
        float value = 0f,
        SimulationEventFlags flags = SimulationEventFlags.None)
    {
        EventType = eventType;
        SourceEntityId = sourceEntityId;
        TargetEntityId = targetEntityId;
        Value = value;
        Flags = flags;
    }

    /// <summary>
    /// Whether the event's <see cref="TargetEntityId"/> refers to a player entity (not a
    /// monster/NPC). The server snapshot carries only monster/NPC entities, so its
    /// target-entity index resolves player ids inconsistently. Callers that already
    /// authored a locally confirmed event, such as a dialog choice result, must prefer it
    /// for these types.
    /// </summary>
    public static bool IsPlayerTargeted(SimulationEventType eventType)
    {
        return eventType switch
        {
            SimulationEventType.SkillCastCancelled
            or SimulationEventType.SkillCastRejected
            or SimulationEventType.StructureAttackRejected
            or SimulationEventType.DialogChoiceResolved => true,
            _ => false
        };
    }

    /// <summary>
    /// Serialize to bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        // Byte offsets 0, 1, 5, 9 and 13 must stay in step with FromBytes and the JS reader.
        // Little-endian is written regardless of host byte order.
        var bytes = new byte[SizeBytes];
        bytes[0] = (byte)EventType;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1, 4), SourceEntityId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(5, 4), TargetEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(9, 4), Value);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(13, 4), (int)Flags);
        return bytes;
    }

    /// <summary>
    /// Deserialize from bytes.
    /// </summary>
    public static SimulationEventPayload FromBytes(ReadOnlySpan<byte> data)
    {
        // Longer spans are accepted and only the first 17 bytes are read. The type byte and flags
        // are cast without validation, so unknown values pass through unchanged.
        if (data.Length < SizeBytes)
            throw new ArgumentException($"Data must be at least {SizeBytes} bytes", nameof(data));

        var eventType = (SimulationEventType)data[0];
        int sourceEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        int targetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4));
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4));
        var flags = (SimulationEventFlags)BinaryPrimitives.ReadInt32LittleEndian(data.Slice(13, 4));

        return new SimulationEventPayload(eventType, sourceEntityId, targetEntityId, value, flags);
    }

    // =========================================================================
    // FACTORY METHODS
    // =========================================================================

    public static SimulationEventPayload DamageDealt(
        int sourceId,
        int targetId,
        float damage,
        bool wasCritical = false,
        bool wasKillingBlow = false,
        DamageType damageType = DamageType.None,
        DamageImpactProfile impactProfile = DamageImpactProfile.None)
    {
        var flags = SimulationEventFlags.None;
        if (wasCritical) flags |= SimulationEventFlags.WasCritical;
        if (wasKillingBlow) flags |= SimulationEventFlags.WasKillingBlow;
        // Only the low 4 bits of the damage type survive, so a type value of 17 would decode as 1.
        flags = (SimulationEventFlags)(((int)flags & ~DamageTypeMask) | (((int)damageType & 0x0F) << DamageTypeShift));
        // Only the low 3 bits of the profile survive, so a value of 9 would decode as 1.
        flags = (SimulationEventFlags)(((int)flags & ~DamageImpactProfileMask) | (((int)impactProfile & 0x07) << DamageImpactProfileShift));

        return new SimulationEventPayload(
            SimulationEventType.DamageDealt,
            sourceId,
            targetId,
            damage,
            flags);
    }

    public DamageType GetDamageType(DamageType fallback = DamageType.None)
    {
        if (EventType != SimulationEventType.DamageDealt)
            return fallback;

        var damageType = (DamageType)(((int)Flags & DamageTypeMask) >> DamageTypeShift);
        // Bit patterns with no enum member return the fallback instead of an undefined enum value.
        return Enum.IsDefined(typeof(DamageType), damageType) ? damageType : fallback;
    }

    public DamageImpactProfile GetDamageImpactProfile(DamageImpactProfile fallback = DamageImpactProfile.None)
    {
        if (EventType != SimulationEventType.DamageDealt)
            return fallback;

        var profile = (DamageImpactProfile)(((int)Flags & DamageImpactProfileMask) >> DamageImpactProfileShift);
        return Enum.IsDefined(typeof(DamageImpactProfile), profile) ? profile : fallback;
    }

    public static SimulationEventPayload EntityDied(int entityId, int killerId)
    {
        // Killer goes in the source slot and the dead entity in the target slot, the reverse of
        // this method's parameter order.
        return new SimulationEventPayload(
            SimulationEventType.EntityDied,
            killerId,
            entityId,
            0f,
            SimulationEventFlags.None);
    }

    public static SimulationEventPayload EntityHealed(int sourceId, int targetId, float amount)
    {
        return new SimulationEventPayload(
            SimulationEventType.EntityHealed,
            sourceId,
            targetId,
            amount,
            SimulationEventFlags.None);
    }

    /// <summary>
    /// Client/server reconciliation marker for an attack impact.
    /// </summary>
    public static SimulationEventPayload AttackStrike(
        int sourceId,
        int targetId = 0,
        CombatAnimationPreset animationPreset = CombatAnimationPreset.Melee,
        float impactRadius = 0f,
        bool skillCharged = false,
        bool precisionDive = false)
    {
        // Negative radii clamp to 0 and the result is capped at 65535, so the maximum is 655.35 m.
        // For example, 1.234 m rounds to 123 and decodes as 1.23 m.
        var encodedRadius = Math.Clamp(
            (int)MathF.Round(MathF.Max(0f, impactRadius) * AttackImpactRadiusUnitsPerMeter),
            0,
            ushort.MaxValue);
        // Radii of 327.68 m or more set the sign bit of Flags, which is why the decoder shifts
        // with >>>.
        var flags = (SimulationEventFlags)(encodedRadius << AttackImpactRadiusShift);
        if (skillCharged)
            flags |= SimulationEventFlags.AttackWasSkillCharged;
        if (precisionDive)
            flags |= SimulationEventFlags.AttackWasPrecisionDive;

        // Preserve the existing Value slot as the reliable, explicit numeric preset
        // marker. Steering radius and charge markers live in otherwise
        // unused Flags bits, so wire and serialized replay layouts stay unchanged.
        return new SimulationEventPayload(
            SimulationEventType.AttackStrike,
            sourceId,
            targetId,
            (int)animationPreset,
            flags);
    }

    /// <summary>
    /// Decodes the combat choreography encoded by the authoritative attack event.
    /// Falls back to melee for malformed or unknown numeric values, which keeps the
    /// existing melee behavior and forward-compatible event handling.
    /// </summary>
    public CombatAnimationPreset GetCombatAnimationPreset(
        CombatAnimationPreset fallback = CombatAnimationPreset.Melee)
    {
        if (EventType != SimulationEventType.AttackStrike)
            return fallback;

        // Value is a float carrying the preset number. Rounding absorbs float error, and the range
        // check stops values like 256 from wrapping to 0 in the byte cast.
        var encoded = (int)MathF.Round(Value);
        if (encoded < byte.MinValue || encoded > byte.MaxValue)
            return fallback;

        var preset = (CombatAnimationPreset)(byte)encoded;
        return Enum.IsDefined(preset) ? preset : fallback;
    }

    /// <summary>
    /// Decodes the precision-dive steering radius encoded by the server.
    /// Attack events without a radius leave the field at zero.
    /// </summary>
    public float GetAttackImpactRadius()
    {
        if (EventType != SimulationEventType.AttackStrike)
            return 0f;

        // Unsigned shift avoids sign extension when the radius occupies bit 31, and the mask keeps
        // exactly 16 bits.
        var encoded = ((int)Flags >>> AttackImpactRadiusShift) & ushort.MaxValue;
        return encoded / AttackImpactRadiusUnitsPerMeter;
    }

    /// <summary>
    /// Whether the server authored this melee impact as a skill-charged plunge.
    /// </summary>
    public bool IsSkillChargedAttack()
        => EventType == SimulationEventType.AttackStrike &&
           (Flags & SimulationEventFlags.AttackWasSkillCharged) != 0;

    /// <summary>
    /// Whether the server armed this impact as a successful precision dive.
    /// The flag is meaningful only when combined with the skill-charged marker.
    /// </summary>
    public bool IsPrecisionDiveAttack()
        => EventType == SimulationEventType.AttackStrike &&
           (Flags & SimulationEventFlags.AttackWasPrecisionDive) != 0;

    /// <summary>
    /// Canonical landing classification for the server's numeric plunge markers.
    /// A precision dive is the upper skill-charged state.
    /// </summary>
    public PlungeLandingKind GetPlungeLandingKind()
        => !IsSkillChargedAttack()
            ? PlungeLandingKind.Ordinary
            : IsPrecisionDiveAttack() ? PlungeLandingKind.PrecisionDive
                                      : PlungeLandingKind.SkillCharged;

    /// <summary>
    /// Decodes the server's reliable skill-cast rejection marker.
    /// </summary>
    public SkillCastRejectReason GetSkillCastRejectReason(
        SkillCastRejectReason fallback = SkillCastRejectReason.None)
    {
        if (EventType != SimulationEventType.SkillCastRejected)
            return fallback;

        var encoded = (int)MathF.Round(Value);
        // Only reasons 0 and 1 are accepted, so this bound must widen if SkillCastRejectReason
        // gains a member.
        if (encoded is < 0 or > 1)
            return fallback;

        return (SkillCastRejectReason)(byte)encoded;
    }

    /// <summary>
    /// Decodes the server's reliable structure-attack rejection marker.
    /// </summary>
    public StructureAttackRejectReason GetStructureAttackRejectReason(
        StructureAttackRejectReason fallback = StructureAttackRejectReason.None)
    {
        if (EventType != SimulationEventType.StructureAttackRejected)
            return fallback;

        var encoded = (int)MathF.Round(Value);
        // Only reasons 0 through 2 are accepted, so this bound must widen if
        // StructureAttackRejectReason gains a member.
        return encoded is >= 0 and <= 2
            ? (StructureAttackRejectReason)(byte)encoded
            : fallback;
    }

    /// <summary>
    /// An exact terminal authority result for a previously locked choice. The
    /// instance prevents replay onto a later prompt and the outcome distinguishes
    /// policy denials from malformed/stale rejection.
    /// </summary>
    public static SimulationEventPayload DialogChoiceResolved(
        int playerId,
        int decisionPointId,
        int dialogInstanceId,
        int optionId,
        DialogChoiceOutcome outcome)
    {
        // Packs instance into bits 0-15, option into bits 16-23 and outcome into bits 24-27. For
        // example, instance 5, option 3 and outcome 2 give 0x02030005. Higher bits of each input
        // are dropped, so instance 70000 is stored as 4464.
        uint encoded = (uint)(dialogInstanceId & DialogInstanceIdMask |
                              (optionId & DialogOptionIdMask) << DialogOptionIdShift) |
                       ((uint)outcome & DialogOutcomeMask) << DialogOutcomeShift;
        return new SimulationEventPayload(
            SimulationEventType.DialogChoiceResolved,
            playerId,
            decisionPointId,
            0f,
            (SimulationEventFlags)unchecked((int)encoded));
    }

    public int GetDialogInstanceId()
    {
        if (EventType != SimulationEventType.DialogChoiceResolved)
            return 0;
        // Instance ids round-trip only modulo 65536, so compare against the original id masked the
        // same way.
        return (int)Flags & unchecked((int)DialogInstanceIdMask);
    }

    public int GetDialogOptionId()
    {
        if (EventType != SimulationEventType.DialogChoiceResolved)
            return 0;
        return ((int)Flags >>> DialogOptionIdShift) & unchecked((int)DialogOptionIdMask);
    }

    public DialogChoiceOutcome GetDialogChoiceOutcome(
        DialogChoiceOutcome fallback = DialogChoiceOutcome.Rejected)
    {
        if (EventType != SimulationEventType.DialogChoiceResolved)
            return fallback;

        uint outcome = ((uint)Flags >>> DialogOutcomeShift) & DialogOutcomeMask;
        // Outcomes 6 to 15 fit in the 4-bit field but are treated as unknown and return the
        // fallback.
        return outcome <= 5u
            ? (DialogChoiceOutcome)(byte)outcome
            : fallback;
    }

    /// <summary>
    /// Server-authored skill cast cancel notification (release / equip change / etc.).
    /// Clients use this to stop casting effects on remote players.
    /// SourceEntityId is the caster player id.
    /// </summary>
    public static SimulationEventPayload SkillCastCancelled(int casterId)
    {
        return new SimulationEventPayload(
            SimulationEventType.SkillCastCancelled,
            casterId,
            0,
            0f,
            SimulationEventFlags.None);
    }

    /// <summary>
    /// Server-authored authoritative cast reject.
    /// Client should clear the local cast preview when it sees this. Reason byte is in Value.
    /// </summary>
    public static SimulationEventPayload SkillCastRejected(
        int casterId,
        SkillCastRejectReason reason)
    {
        // The reason byte is carried as a float and decoded by rounding in
        // GetSkillCastRejectReason.
        return new SimulationEventPayload(
            SimulationEventType.SkillCastRejected,
            casterId,
            0,
            (byte)reason,
            SimulationEventFlags.None);
    }

    /// <summary>
    /// Reliable rejection of an attack on a settlement tower.
    /// TargetEntityId is the encoded tower id; Value is the reason byte.
    /// </summary>
    public static SimulationEventPayload StructureAttackRejected(
        int attackerId,
        int encodedTowerId,
        StructureAttackRejectReason reason)
    {
        return new SimulationEventPayload(
            SimulationEventType.StructureAttackRejected,
            attackerId,
            encodedTowerId,
            (byte)reason,
            SimulationEventFlags.None);
    }

    /// <summary>
    /// Reliable acknowledgment of an accepted attack on a settlement tower.
    /// TargetEntityId is the encoded tower id; Value is the settlement id.
    /// </summary>
    public static SimulationEventPayload StructureAttacked(
        int attackerId,
        int encodedTowerId,
        int settlementId)
    {
        // Settlement id is carried in the float Value, which holds integers exactly only up to
        // 16,777,216.
        return new SimulationEventPayload(
            SimulationEventType.StructureAttacked,
            attackerId,
            encodedTowerId,
            settlementId,
            SimulationEventFlags.None);
    }

    /// <summary>
    /// Reliable "you stopped being on fire" notification.
    /// TargetEntityId is the entity that lost its burn.
    /// </summary>
    public static SimulationEventPayload BurnExtinguished(int entityId)
    {
        return new SimulationEventPayload(
            SimulationEventType.BurnExtinguished,
            0,
            entityId,
            2f,
            SimulationEventFlags.None);
    }

    public static SimulationEventPayload TowerBuilt(int ownerId, int towerId)
    {
        return new SimulationEventPayload(
            SimulationEventType.TowerBuilt,
            ownerId,
            towerId);
    }

    public static SimulationEventPayload TowerDestroyed(int killerId, int towerId)
    {
        return new SimulationEventPayload(
            SimulationEventType.TowerDestroyed,
            killerId,
            towerId);
    }

    public override string ToString()
    {
        // These types pack meaning into Value or Flags, so they are printed decoded rather than as
        // raw numbers.
        if (EventType == SimulationEventType.AttackStrike)
        {
            var preset = GetCombatAnimationPreset();
            return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} preset={preset} flags={Flags}";
        }
        if (EventType == SimulationEventType.SkillCastRejected)
        {
            var r = GetSkillCastRejectReason();
            return $"[{EventType}] src={SourceEntityId} reason={r} flags={Flags}";
        }
        if (EventType == SimulationEventType.StructureAttackRejected)
        {
            var r = GetStructureAttackRejectReason();
            return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} reason={r} flags={Flags}";
        }
        if (EventType == SimulationEventType.DialogChoiceResolved)
        {
            return $"[{EventType}] player={SourceEntityId} point={TargetEntityId} instance={GetDialogInstanceId()} option={GetDialogOptionId()} outcome={GetDialogChoiceOutcome()}";
        }
        if (EventType == SimulationEventType.StructureAttacked)
        {
            return $"[{EventType}] attacker={SourceEntityId} tower={TargetEntityId} settlement={(int)Value}";
        }
        return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} val={Value:F1} flags={Flags}";
    }
}
