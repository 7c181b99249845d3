/*
 * Per-enemy skill bookkeeping: a selection counter, an optional pending cast, and int-keyed
 * cooldown end ticks and mana refunds.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Skills;

public sealed class EnemySkillState
{
    public int SelectionOrdinal { get; set; }
    public EnemySkillCast? Pending { get; set; }
    public Dictionary<int, int> CooldownUntilTicks { get; } = new();
    public Dictionary<int, CreatureManaRefund> Refunds { get; } = new();
}
