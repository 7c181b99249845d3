/*
 * Tracks, per patient entity id, damage from unowned encounter enemies (wounds) and timed damage
 * reductions granted by players (protection), so that players who heal or shield a patient are
 * recorded as participants against those enemies. Injure adds or tops up wounds, Heal consumes
 * them and credits the healer, and Mitigate applies the strongest live protection and credits its
 * owner when health was actually saved. Credit records participation on the enemy only for live,
 * registered, non-friendly pairs in one arena within 40 units.
 */
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Combat;

internal sealed class SupportParticipationLedger(SimulationContext context)
{
    /// <summary>
    /// Keyed by patient entity id; Injure merges hits by enemy reference, so each list holds at
    /// most one wound per enemy.
    /// </summary>
    private readonly Dictionary<int, List<Wound>> _wounds = [];
    private readonly Dictionary<int, List<Protection>> _protection = [];
    private sealed record Wound(ICombatEntity Patient, AIAgentState Enemy, int Tick, float Remaining);
    private sealed record Protection(ICombatEntity Patient, PlayerState? Owner, int Until, float Reduction);

    internal void Protect(ICombatEntity patient, PlayerState? owner, int until, float reduction)
    {
        if (!_protection.TryGetValue(patient.EntityId, out var entries)) _protection[patient.EntityId] = entries = [];
        // Drops expired entries, entries for a different object sharing this id, and any earlier
        // entry from the same owner, so each owner keeps one protection per patient.
        entries.RemoveAll(p => p.Until <= context.CurrentTick || !ReferenceEquals(p.Patient, patient) || ReferenceEquals(p.Owner, owner));
        // Reduction is capped to 0..0.5, so a requested 0.8 still only halves damage.
        entries.Add(new Protection(patient, owner, until, Math.Clamp(reduction, 0f, 0.5f)));
    }

    internal float Mitigate(ICombatEntity patient, AIAgentState? enemy, float damage)
    {
        if (damage <= 0f) return damage;
        if (!_protection.TryGetValue(patient.EntityId, out var entries)) return damage;
        Protection? selected = null;
        foreach (var entry in entries)
        {
            if (!ReferenceEquals(entry.Patient, patient) || entry.Until <= context.CurrentTick) continue;
            // Highest reduction wins; on a tie the lower PlayerId wins, and ownerless entries rank
            // last through int.MaxValue.
            if (selected is null
                || entry.Reduction > selected.Reduction
                || (entry.Reduction == selected.Reduction && (entry.Owner?.PlayerId ?? int.MaxValue) < (selected.Owner?.PlayerId ?? int.MaxValue)))
                selected = entry;
        }
        if (selected is null) return damage;
        var reduced = damage * (1f - selected.Reduction);
        // Both amounts are capped at current health so overkill earns no credit: damage 100,
        // reduction 0.5, health 30 gives 30 against 30, and no credit.
        if (IsEncounterEnemy(patient, enemy) && selected.Owner is not null && Math.Min(damage, patient.Vitals.Health) > Math.Min(reduced, patient.Vitals.Health)) Credit(enemy!, selected.Owner);
        return reduced;
    }

    internal void Injure(ICombatEntity patient, AIAgentState? enemy, float amount)
    {
        if (!IsEncounterEnemy(patient, enemy) || amount <= 0f) return;
        if (!_wounds.TryGetValue(patient.EntityId, out var list)) _wounds[patient.EntityId] = list = [];
        // Wounds expire 3000 ticks after their last hit or when their enemy dies; the long cast
        // keeps the subtraction from overflowing.
        list.RemoveAll(w => !ReferenceEquals(w.Patient, patient) || context.CurrentTick - (long)w.Tick > 3000L || !w.Enemy.IsAlive);
        var index = list.FindIndex(w => ReferenceEquals(w.Enemy, enemy));
        // Repeat hits from one enemy add to Remaining and refresh Tick, restarting the expiry
        // window.
        if (index >= 0) list[index] = list[index] with { Remaining = list[index].Remaining + amount, Tick = context.CurrentTick }; else list.Add(new Wound(patient, enemy!, context.CurrentTick, amount));
    }

    internal void Heal(ICombatEntity patient, PlayerState? healer, float amount)
    {
        if (!_wounds.TryGetValue(patient.EntityId, out var list)) return;
        for (var i = 0; i < list.Count; i++)
        {
            var wound = list[i];
            // Decrementing i after RemoveAt keeps the next entry from being skipped.
            if (!ReferenceEquals(wound.Patient, patient) || context.CurrentTick - (long)wound.Tick > 3000L) { list.RemoveAt(i--); continue; }
            // Healing is spent in list order: 50 against wounds of 30 and 40 uses 30 then 20,
            // crediting both enemies and leaving 20.
            var used = Math.Min(amount, wound.Remaining);
            if (used > 0f && healer is not null) Credit(wound.Enemy, healer);
            amount -= used;
            list[i] = wound with { Remaining = wound.Remaining - used };
            if (list[i].Remaining <= 0f) list.RemoveAt(i--);
        }
        if (list.Count == 0) _wounds.Remove(patient.EntityId);
    }

    private void Credit(AIAgentState enemy, PlayerState player)
    {
        if (!enemy.IsAlive || !enemy.IsSpawned || !player.IsAlive || !player.IsSpawned || AreaSkillRuntime.IsFriendly(context, player, enemy) || !ReferenceEquals(context.GetAgentIfExists(enemy.EntityId), enemy) || !ReferenceEquals(context.GetPlayerIfExists(player.PlayerId), player) || player.ArenaIndex != enemy.ArenaIndex) return;
        var dx = player.X - enemy.X;
        var dy = player.Y - enemy.Z;
        // Squared distance is compared with 40 squared, which avoids a square root.
        if (dx * dx + dy * dy > 40f * 40f) return;
        (enemy.PveParticipation ??= new PveParticipation()).Record(player, context.CurrentTick);
    }

    /// <summary>
    /// An encounter enemy has no positive owning player, is not a player minion and is not friendly
    /// to the patient.
    /// </summary>
    private bool IsEncounterEnemy(ICombatEntity patient, AIAgentState? enemy) => enemy is not null && enemy.OwnerPlayerId <= 0 && !DiplomacyResolver.IsPlayerMinion(enemy) && !AreaSkillRuntime.IsFriendly(context, enemy, patient);

    internal void Forget(int id) { _wounds.Remove(id); _protection.Remove(id); }
    internal void WriteState(BinaryWriter writer)
    {
        // Sorting by patient id, then enemy id, makes the output independent of dictionary order;
        // the bool records whether the patient is a player.
        var wounds = _wounds.OrderBy(p=>p.Key).SelectMany(p=>p.Value.OrderBy(w=>w.Enemy.EntityId)).ToArray();
        writer.Write(wounds.Length);
        foreach (var w in wounds){writer.Write(w.Patient.EntityId);writer.Write(w.Patient is PlayerState);writer.Write(w.Enemy.EntityId);writer.Write(w.Tick);writer.Write(w.Remaining);}
        // Ownerless protection is written with owner id 0.
        var protection = _protection.OrderBy(p=>p.Key).SelectMany(p=>p.Value.OrderBy(v=>v.Owner?.PlayerId ?? 0)).ToArray();
        writer.Write(protection.Length);
        foreach (var p in protection){writer.Write(p.Patient.EntityId);writer.Write(p.Patient is PlayerState);writer.Write(p.Owner?.PlayerId ?? 0);writer.Write(p.Until);writer.Write(p.Reduction);}
    }
    internal void Clear() { _wounds.Clear(); _protection.Clear(); }
}
