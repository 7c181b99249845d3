/*
 * Keeps two lists per patient EntityId: damage reductions that players grant until an expiry tick,
 * and wounds, the unhealed damage that encounter enemies have dealt. Protect and Injure fill the
 * lists. GetDamageReduction and CreditMitigation read the strongest live protection. Heal uses up
 * wounds and credits the healer. Credit adds a player to an enemy's PveParticipation only when
 * both are alive, spawned, registered, unfriendly, in the same arena and within range. WriteState
 * writes both lists in sorted order; Forget and Clear drop entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Combat;

internal sealed class SupportParticipationLedger(SimulationContext context)
{
    private readonly SimulationContext _context = context;
    private readonly Dictionary<int, List<Wound>> _wounds = new();
    private readonly Dictionary<int, List<Protection>> _protection = new();

    internal void Protect(ICombatEntity patient, PlayerState owner, int until, float reduction)
    {
        if (!_protection.TryGetValue(patient.EntityId, out var values)) _protection[patient.EntityId] = values = [];
        // Drops expired entries, entries for a different object under the same id, and this
        // owner's earlier entry, so each owner has at most one protection per patient.
        values.RemoveAll(p => p.Until <= _context.CurrentTick || !ReferenceEquals(p.Patient, patient) || ReferenceEquals(p.Owner, owner));
        values.Add(new Protection(patient, owner, until, Math.Clamp(reduction, 0f, 0.5f)));
    }

    internal float GetDamageReduction(ICombatEntity patient)
    {
        // Only the strongest live source counts; equal values go to the lowest owner id.
        return FindProtection(patient)?.Reduction ?? 0f;
    }

    internal void CreditMitigation(ICombatEntity patient, AIAgentState? enemy, float damage, float after)
    {
        // Both amounts are capped at current health before comparing. With damage 80, after 50 and
        // health 30, both become 30, so there is no credit: mitigating overkill earns nothing.
        if (damage <= 0f || FindProtection(patient) is not { Owner: not null } protection) return;
        if (IsEncounterEnemy(patient, enemy) && Math.Min(damage, patient.Vitals.Health) > Math.Min(after, patient.Vitals.Health))
            // The caster's protection is measurably responsible for the mitigated
            // damage, so it carries PvE reward eligibility.
            Credit(enemy!, protection.Owner!);
    }

    private Protection? FindProtection(ICombatEntity patient)
    {
        if (!_protection.TryGetValue(patient.EntityId, out var values)) return null;
        Protection? selected = null;
        foreach (var p in values)
        {
            if (!ReferenceEquals(p.Patient, patient) || p.Until <= _context.CurrentTick) continue;
            var o = p.Owner;
            // Skips an owner whose player object is no longer the registered one, or who is
            // blocked from automatic support of this patient; a protection with no owner passes
            // this check.
            if (o != null && !(ReferenceEquals(_context.GetPlayerIfExists(o.PlayerId), o) && !_context.BlocksAutomaticPlayerSupport(o, patient))) continue;
            // Keeps the current pick unless p is strictly stronger, or equal with a lower owner
            // id; a missing owner counts as int.MaxValue, so it loses ties.
            if (selected != null && (p.Reduction < selected.Reduction || (p.Reduction == selected.Reduction && (p.Owner?.PlayerId ?? int.MaxValue) >= (selected.Owner?.PlayerId ?? int.MaxValue)))) continue;
            selected = p;
        }
        return selected;
    }

    internal void Injure(ICombatEntity patient, AIAgentState? enemy, float amount)
    {
        if (!IsEncounterEnemy(patient, enemy) || amount <= 0f) return;
        if (!_wounds.TryGetValue(patient.EntityId, out var values)) _wounds[patient.EntityId] = values = [];
        // Prunes wounds tied to another object under this id, wounds whose enemy died, and wounds
        // last hit more than 3000 ticks ago; the long cast keeps the subtraction from overflowing.
        values.RemoveAll(w => !ReferenceEquals(w.Patient, patient) || (long)_context.CurrentTick - w.Tick > 3000L || !w.Enemy.IsAlive);
        int index = values.FindIndex(w => ReferenceEquals(w.Enemy, enemy));
        // There is one wound per enemy. A repeat hit adds to Remaining and resets Tick, so the
        // 3000-tick window counts from the latest hit.
        if (index >= 0) values[index] = values[index] with { Remaining = values[index].Remaining + amount, Tick = _context.CurrentTick };
        else values.Add(new Wound(patient, enemy!, _context.CurrentTick, amount));
    }

    internal void Heal(ICombatEntity patient, PlayerState? healer, float amount)
    {
        if (!_wounds.TryGetValue(patient.EntityId, out var values)) return;
        for (int i = 0; i < values.Count; i++)
        {
            var wound = values[i];
            // Wounds are used in list order, and i-- keeps the index right after a removal.
            // Example: wounds of 30 and 50 healed by 40 credit both enemies; the first is removed
            // and the second keeps 40.
            if (!ReferenceEquals(wound.Patient, patient) || (long)_context.CurrentTick - wound.Tick > 3000L) { values.RemoveAt(i--); continue; }
            float used = Math.Min(amount, wound.Remaining);
            // Once amount reaches zero, later wounds get used 0 and give no credit, though each is
            // still rewritten unchanged.
            if (used > 0f && healer != null) Credit(wound.Enemy, healer);
            amount -= used;
            values[i] = wound with { Remaining = wound.Remaining - used };
            if (values[i].Remaining <= 0f) values.RemoveAt(i--);
        }
        if (values.Count == 0) _wounds.Remove(patient.EntityId);
    }

    private void Credit(AIAgentState enemy, PlayerState player)
    {
        if (!enemy.IsAlive || !enemy.IsSpawned || !player.IsAlive || !player.IsSpawned || AreaSkillRuntime.IsFriendly(_context, player, enemy) || !ReferenceEquals(_context.GetAgentIfExists(enemy.EntityId), enemy) || !ReferenceEquals(_context.GetPlayerIfExists(player.PlayerId), player) || player.ArenaIndex != enemy.ArenaIndex) return;
        float dx = player.X - enemy.X; float dz = player.Y - enemy.Z;
        // 1600 is a squared distance, so the range is 40 units; the player's Y is compared with
        // the enemy's Z.
        if (dx * dx + dz * dz > 1600f) return;
        (enemy.PveParticipation ??= new()).Record(player, _context.CurrentTick);
    }

    private bool IsEncounterEnemy(ICombatEntity patient, AIAgentState? enemy)
        => enemy is { OwnerPlayerId: <= 0 } && !DiplomacyResolver.IsPlayerMinion(enemy)
           && !AreaSkillRuntime.IsFriendly(_context, enemy, patient);

    internal void Forget(int id) { _wounds.Remove(id); _protection.Remove(id); }

    internal void WriteState(BinaryWriter writer)
    {
        // Sorting by patient id and then enemy id (owner id for protections) makes the output
        // independent of dictionary order.
        var wounds = _wounds.OrderBy(p => p.Key).SelectMany(p => p.Value.OrderBy(w => w.Enemy.EntityId)).ToArray();
        writer.Write(wounds.Length);
        foreach (var w in wounds)
        {
            writer.Write(w.Patient.EntityId); writer.Write(w.Patient is PlayerState);
            writer.Write(w.Enemy.EntityId); writer.Write(w.Tick); writer.Write(w.Remaining);
        }
        var protection = _protection.OrderBy(p => p.Key)
            .SelectMany(p => p.Value.OrderBy(v => v.Owner?.PlayerId ?? 0)).ToArray();
        writer.Write(protection.Length);
        foreach (var p in protection)
        {
            writer.Write(p.Patient.EntityId); writer.Write(p.Patient is PlayerState);
            writer.Write(p.Owner?.PlayerId ?? 0); writer.Write(p.Until);
            writer.Write(p.Reduction);
        }
    }

    internal void Clear() { _wounds.Clear(); _protection.Clear(); }

    private sealed record Wound(ICombatEntity Patient, AIAgentState Enemy, int Tick, float Remaining);
    private sealed record Protection(ICombatEntity Patient, PlayerState? Owner, int Until, float Reduction);
}
