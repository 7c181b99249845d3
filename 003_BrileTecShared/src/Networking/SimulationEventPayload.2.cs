/*
 * Represents one simulation event as a fixed 17-byte record: a one-byte type, source and target
 * ids, a float Value and a 32-bit Flags word. Factory methods pack event-specific data into Value
 * and Flags. The matching getters unpack it only when EventType matches and otherwise return a
 * fallback, zero or false. Damage events put the damage type and impact profile in bits 8–14 of
 * Flags. Attack strikes put the animation preset in Value and a radius in centimetres in bits
 * 16–31. Dialog choices pack instance, option and outcome into Flags, and reject events carry
 * their reason in Value. A factory and its getters have to change together.
 */
using System;
using System.Buffers.Binary;
using CombatCore.Animation;
using CombatCore.Damage;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Compact serialized payload of a simulation event.
/// </summary>
public readonly struct SimulationEventPayload
{
    /// <summary>
    /// Size in bytes when serialized.
    /// </summary>
    public const int SizeBytes = 17;

    /// <summary>
    /// Damage type uses bits 8–11 (0xF00) and impact profile uses bits 12–14 (0x7000). Attack
    /// radius and dialog option both start at bit 16. They never conflict, because each is read
    /// only for its own event type. Dialog instance uses bits 0–15 and outcome uses bits 24–27.
    /// </summary>
    private const int DamageTypeShift = 8;
    private const int DamageTypeMask = 0xF << DamageTypeShift;
    private const int DamageImpactProfileShift = 12;
    private const int DamageImpactProfileMask = 0x7 << DamageImpactProfileShift;
    private const int AttackImpactRadiusShift = 16;
    /// <summary>
    /// At 100 units per metre the radius is stored in whole centimetres, so the largest storable
    /// radius is 65535 / 100 = 655.35 m.
    /// </summary>
    private const float AttackImpactRadiusUnitsPerMeter = 100f;
    private const int DialogOptionIdShift = 16;
    private const int DialogOutcomeShift = 24;
    private const uint DialogInstanceIdMask = ushort.MaxValue;
    private const uint DialogOptionIdMask = byte.MaxValue;
    private const uint DialogOutcomeMask = 0xF;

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
    /// True when this event type needs to be delivered to a specific player.
    /// </summary>
    public static bool IsPlayerTargeted(SimulationEventType eventType)
    {
        // Only these four types return true; every other type, including damage and death, returns
        // false.
        return eventType switch
        {
            SimulationEventType.SkillCastCancelled => true,
            SimulationEventType.SkillCastRejected => true,
            SimulationEventType.StructureAttackRejected => true,
            SimulationEventType.DialogChoiceResolved => true,
            _ => false
        };
    }

    /// <summary>
    /// Serialize this event to bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        var data = new byte[SizeBytes];

        // Layout:
        // [0]     EventType (1 byte)
        // [1-4]   SourceEntityId
        // [5-8]   TargetEntityId
        // [9-12]  Value
        // [13-16] Flags

        data[0] = (byte)EventType;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1, 4), SourceEntityId);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(5, 4), TargetEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(9, 4), Value);
        // Flags is written as a raw int, so packed radius and dialog bits, including bit 31,
        // survive the round trip unchanged.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(13, 4), (int)Flags);

        return data;
    }

    /// <summary>
    /// Deserialize an event from bytes.
    /// </summary>
    public static SimulationEventPayload FromBytes(ReadOnlySpan<byte> data)
    {
        // Longer input is accepted and only the first 17 bytes are read. The type byte is cast to
        // SimulationEventType without checking that it is defined.
        if (data.Length < SizeBytes)
            throw new ArgumentException($"Data must be at least {SizeBytes} bytes", nameof(data));

        var eventType = (SimulationEventType)data[0];
        var sourceEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        var targetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4));
        var value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4));
        var flags = (SimulationEventFlags)BinaryPrimitives.ReadInt32LittleEndian(data.Slice(13, 4));

        return new SimulationEventPayload(eventType, sourceEntityId, targetEntityId, value, flags);
    }

    /// <summary>
    /// Create a damage dealt event.
    /// </summary>
    public static SimulationEventPayload DamageDealt(
        int sourceId,
        int targetId,
        float damage,
        bool wasCritical = false,
        bool wasKillingBlow = false,
        DamageType damageType = DamageType.Physical,
        DamageImpactProfile impactProfile = DamageImpactProfile.Physical)
    {
        var flags = SimulationEventFlags.None;
        if (wasCritical) flags |= SimulationEventFlags.WasCritical;
        if (wasKillingBlow) flags |= SimulationEventFlags.WasKillingBlow;
        // The damage-type bits are cleared and then replaced with the type masked to 4 bits, so
        // values above 15 lose their high bits. For example, a type value of 3 adds 0x300 to
        // Flags.
        flags = (SimulationEventFlags)(((int)flags & ~DamageTypeMask) | (((int)damageType & 0xF) << DamageTypeShift));
        // The impact profile is masked to 3 bits, so only values 0–7 keep their meaning.
        flags = (SimulationEventFlags)(((int)flags & ~DamageImpactProfileMask) | (((int)impactProfile & 0x7) << DamageImpactProfileShift));

        return new SimulationEventPayload(
            SimulationEventType.DamageDealt,
            sourceId,
            targetId,
            damage,
            flags);
    }

    /// <summary>
    /// Returns the semantic damage type when this event is a <see cref="SimulationEventType.DamageDealt"/>
    /// event. <paramref name="fallback"/> is returned otherwise or when the encoded type is undefined.
    /// </summary>
    public DamageType GetDamageType(DamageType fallback = DamageType.Physical)
    {
        if (EventType != SimulationEventType.DamageDealt)
        {
            return fallback;
        }

        var encoded = ((int)Flags & DamageTypeMask) >> DamageTypeShift;
        // An encoded value that is not a defined DamageType falls back instead of producing an
        // unnamed enum value.
        return Enum.IsDefined(typeof(DamageType), encoded) ? (DamageType)encoded : fallback;
    }

    public DamageImpactProfile GetDamageImpactProfile(DamageImpactProfile fallback = DamageImpactProfile.Physical)
    {
        if (EventType != SimulationEventType.DamageDealt)
        {
            return fallback;
        }

        var encoded = ((int)Flags & DamageImpactProfileMask) >> DamageImpactProfileShift;
        return Enum.IsDefined(typeof(DamageImpactProfile), (byte)encoded) ? (DamageImpactProfile)encoded : fallback;
    }

    /// <summary>
    /// Create an entity died event.
    /// </summary>
    public static SimulationEventPayload EntityDied(int entityId, int killerId)
    {
        return new SimulationEventPayload(
            SimulationEventType.EntityDied,
            killerId,  // Source is the killer
            entityId,  // Target is the dying entity
            0f,
            SimulationEventFlags.None);
    }


    /// <summary>
    /// Creates a healing event.
    /// </summary>
    public static SimulationEventPayload EntityHealed(int sourceId, int targetId, float amount)
    {
        return new SimulationEventPayload(
            SimulationEventType.EntityHealed,
            sourceId,  // Healer
            targetId,  // Recipient
            amount,
            SimulationEventFlags.None);
    }
    /// <summary>
    /// Creates an attack strike event.
    /// </summary>
    public static SimulationEventPayload AttackStrike(
        int sourceId,
        int targetId = 0,
        CombatAnimationPreset animationPreset = CombatAnimationPreset.Standard,
        float impactRadius = 0f,
        bool skillCharged = false,
        bool precisionDive = false)
    {
        // Preset, fixed-point radius, and explicit landing-kind flags are authored together.
        var encodedImpactRadius = Math.Clamp((int)MathF.Round(MathF.Max(0f, impactRadius) * AttackImpactRadiusUnitsPerMeter), 0, ushort.MaxValue);
        // The radius is floored at 0, scaled to centimetres, rounded, clamped to 0..65535 and then
        // shifted into bits 16–31. For example, 1.234 m becomes 123, which gives 0x007B0000 before
        // the landing flags are ORed in.
        var flags = (SimulationEventFlags)(encodedImpactRadius << AttackImpactRadiusShift);
        if (skillCharged)
        {
            flags |= SimulationEventFlags.AttackWasSkillCharged;
        }
        if (precisionDive)
        {
            flags |= SimulationEventFlags.AttackWasPrecisionDive;
        }

        // The preset travels as a float in Value rather than in Flags; GetCombatAnimationPreset
        // rounds it back.
        return new SimulationEventPayload(SimulationEventType.AttackStrike, sourceId, targetId, (int)animationPreset, flags);
    }

    public CombatAnimationPreset GetCombatAnimationPreset(CombatAnimationPreset fallback = CombatAnimationPreset.Standard)
    {
        if (EventType != SimulationEventType.AttackStrike)
        {
            return fallback;
        }

        // The value is rounded and range-checked before the byte cast, so a Value of 300 or -1
        // returns the fallback instead of wrapping to another preset.
        var encoded = (int)MathF.Round(Value);
        return encoded >= 0 && encoded <= byte.MaxValue && Enum.IsDefined(typeof(CombatAnimationPreset), (byte)encoded)
            ? (CombatAnimationPreset)(byte)encoded
            : fallback;
    }
    /// <summary>
    /// Quantized world-space impact radius for an attack strike event, in metres.
    /// Returns <c>0</c> for non-attack events or attacks that did not encode a radius.
    /// </summary>
    public float GetAttackImpactRadius()
    {
        if (EventType != SimulationEventType.AttackStrike)
        {
            return 0f;
        }

        // The unsigned shift keeps a radius with bit 31 set from being sign-extended. For example,
        // flags 0xFFFF0000 give 65535, which is 655.35 m.
        var encoded = (int)Flags >>> AttackImpactRadiusShift;
        return encoded / AttackImpactRadiusUnitsPerMeter;
    }

    public bool IsSkillChargedAttack() =>
        EventType == SimulationEventType.AttackStrike && (Flags & SimulationEventFlags.AttackWasSkillCharged) != 0;

    public bool IsPrecisionDiveAttack() =>
        EventType == SimulationEventType.AttackStrike && (Flags & SimulationEventFlags.AttackWasPrecisionDive) != 0;

    public PlungeLandingKind GetPlungeLandingKind()
    {
        // The precision-dive flag counts only together with the skill-charged flag; a precision
        // dive flag on its own still yields Ordinary.
        if (!IsSkillChargedAttack())
        {
            return PlungeLandingKind.Ordinary;
        }
        return IsPrecisionDiveAttack() ? PlungeLandingKind.PrecisionDive : PlungeLandingKind.SkillCharged;
    }
    public SkillCastRejectReason GetSkillCastRejectReason(
        SkillCastRejectReason fallback = SkillCastRejectReason.None)
    {
        if (EventType != SimulationEventType.SkillCastRejected)
        {
            return fallback;
        }

        // Only the values 0 and 1 are accepted; any other rounded Value returns the fallback.
        var encoded = (int)MathF.Round(Value);
        return encoded >= 0 && encoded <= 1
            ? (SkillCastRejectReason)(byte)encoded
            : fallback;
    }

    public StructureAttackRejectReason GetStructureAttackRejectReason(
        StructureAttackRejectReason fallback = StructureAttackRejectReason.None)
    {
        if (EventType != SimulationEventType.StructureAttackRejected)
        {
            return fallback;
        }

        // Only the values 0 to 2 are accepted; anything else returns the fallback.
        var encoded = (int)MathF.Round(Value);
        return encoded >= 0 && encoded <= 2
            ? (StructureAttackRejectReason)(byte)encoded
            : fallback;
    }

    public static SimulationEventPayload DialogChoiceResolved(
        int playerId,
        int decisionPointId,
        int dialogInstanceId,
        int optionId,
        DialogChoiceOutcome outcome)
    {
        // For example, instance 0x12345, option 3 and outcome 2 pack to 0x2345 | 0x030000 |
        // 0x02000000 = 0x02032345. The instance keeps only its low 16 bits and Value stays 0.
        uint flags = ((uint)dialogInstanceId & DialogInstanceIdMask)
            | (((uint)optionId & DialogOptionIdMask) << DialogOptionIdShift)
            | (((uint)outcome & DialogOutcomeMask) << DialogOutcomeShift);
        return new SimulationEventPayload(
            SimulationEventType.DialogChoiceResolved,
            playerId,
            decisionPointId,
            flags: (SimulationEventFlags)flags);
    }

    public int GetDialogInstanceId()
    {
        return EventType == SimulationEventType.DialogChoiceResolved
            ? unchecked((int)((uint)Flags & DialogInstanceIdMask))
            : 0;
    }

    public int GetDialogOptionId()
    {
        return EventType == SimulationEventType.DialogChoiceResolved
            ? unchecked((int)(((uint)Flags >> DialogOptionIdShift) & DialogOptionIdMask))
            : 0;
    }

    public DialogChoiceOutcome GetDialogChoiceOutcome(
        DialogChoiceOutcome fallback = DialogChoiceOutcome.Rejected)
    {
        if (EventType != SimulationEventType.DialogChoiceResolved)
        {
            return fallback;
        }

        var encoded = ((uint)Flags >> DialogOutcomeShift) & DialogOutcomeMask;
        // The outcome field is 4 bits wide, but only values 0–5 are accepted; 6–15 return the
        // fallback.
        return encoded <= 5u
            ? (DialogChoiceOutcome)(byte)encoded
            : fallback;
    }
    /// <summary>
    /// Creates a skill cast cancelled event.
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

    public static SimulationEventPayload SkillCastRejected(
        int casterId,
        SkillCastRejectReason reason)
    {
        // The reason byte is stored in the float Value, and GetSkillCastRejectReason rounds it
        // back.
        return new SimulationEventPayload(
            SimulationEventType.SkillCastRejected,
            casterId,
            0,
            (byte)reason);
    }

    public static SimulationEventPayload StructureAttackRejected(
        int attackerId,
        int encodedTowerId,
        StructureAttackRejectReason reason)
    {
        return new SimulationEventPayload(
            SimulationEventType.StructureAttackRejected,
            attackerId,
            encodedTowerId,
            (byte)reason);
    }

    public static SimulationEventPayload StructureAttacked(int attackerId, int encodedTowerId, int settlementId)
    {
        // The settlement id is carried in Value, and ToString reads it back with an int cast.
        return new SimulationEventPayload(
            SimulationEventType.StructureAttacked,
            attackerId,
            encodedTowerId,
            settlementId);
    }

    public static SimulationEventPayload BurnExtinguished(int entityId)
    {
        return new SimulationEventPayload(
            SimulationEventType.BurnExtinguished,
            0,
            entityId,
            2f);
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
        // The output format is chosen by event type, so each line shows decoded fields rather than
        // raw Value. The dialog format omits Flags because it prints the unpacked instance, option
        // and outcome instead.
        if (EventType == SimulationEventType.AttackStrike)
        {
            var preset = GetCombatAnimationPreset();
            return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} preset={preset} flags={Flags}";
        }

        if (EventType == SimulationEventType.SkillCastRejected)
        {
            var reason = GetSkillCastRejectReason();
            return $"[{EventType}] src={SourceEntityId} reason={reason} flags={Flags}";
        }

        if (EventType == SimulationEventType.StructureAttackRejected)
        {
            var reason = GetStructureAttackRejectReason();
            return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} reason={reason} flags={Flags}";
        }

        if (EventType == SimulationEventType.DialogChoiceResolved)
        {
            return $"[{EventType}] player={SourceEntityId} point={TargetEntityId} instance={GetDialogInstanceId()} option={GetDialogOptionId()} outcome={GetDialogChoiceOutcome()}";
        }

        if (EventType == SimulationEventType.StructureAttacked)
        {
            return $"[{EventType}] attacker={SourceEntityId} tower={TargetEntityId} settlement={(int)Value}";
        }

        // Any other type prints its raw Value to one decimal place along with its Flags.
        return $"[{EventType}] src={SourceEntityId} tgt={TargetEntityId} val={Value:F1} flags={Flags}";
    }
}
