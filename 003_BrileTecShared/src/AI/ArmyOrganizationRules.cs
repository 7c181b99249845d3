/*
 * Checks, saves and restores army organization checkpoints, and sorts creature templates into
 * squad combat roles. Write validates the army before serializing it to JSON and limits the UTF-8
 * size. Read limits the size before parsing and validates the result, so both directions apply the
 * same rules. The army check calls the squad check for each group's organization. The role
 * classifier walks a creature's skills in order, starting from the weapon.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using GameAgent.Abstractions;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.AI;
/// <summary>One visible decision receipt.</summary>
public sealed record CommanderDecisionReceipt(string Id,string Status,int Tick,int Epoch,string Reason="");
public static class ArmyOrganizationValidation
{
    /// <summary>
    /// Caps the number of groups. It also bounds each group's decision count and each decision's
    /// Status length.
    /// </summary>
    public const int MaxGroups=32;
    /// <summary>
    /// A null string field fails here: a lifted comparison such as null &lt;= 128 is false. Version
    /// must be exactly 1. Group ids and organization keys must each be unique, with keys compared
    /// ordinally.
    /// </summary>
    public static bool Valid(ArmyOrganization army)=>army is not null&&army.Version==1&&army.NextIdentity>0&&army.Epoch>=0&&
        army.DeputyGroupKey?.Length<=128&&army.OwnerIdentity?.Length<=128&&army.CommanderGroupKey?.Length<=128&&
        army.Groups is not null&&army.Groups.Length<=MaxGroups&&army.Groups.All(group=>group is not null&&group.Organization is not null)&&
        army.Groups.Select(group=>group.Id).Distinct().Count()==army.Groups.Length&&army.Groups.Select(group=>group.Organization.Key).Distinct(System.StringComparer.Ordinal).Count()==army.Groups.Length&&
        army.Groups.All(group=>group.LeadershipEpoch>=0&&group.LeadershipEpoch<int.MaxValue&&System.Enum.IsDefined(group.Activity)&&group.Id>0&&group.Arena>=0&&group.Battle>=0&&
        float.IsFinite(group.HomeX)&&float.IsFinite(group.HomeZ)&&
        group.Decisions is not null&&group.Decisions.Length<=MaxGroups&&group.Decisions.All(d=>d is not null&&d.Id?.Length>0&&d.Id.Length<=128&&d.Status?.Length<=MaxGroups&&d.Reason?.Length<=256)&&
        System.Enum.IsDefined(group.Stance)&&System.Enum.IsDefined(group.Position)&&System.Enum.IsDefined(group.Role)&&System.Enum.IsDefined(group.Family)&&Valid(group.Organization));
    /// <summary>Returns true only for a bounded, well-formed squad organization.</summary>
    public static bool Valid(SquadOrganization group)=>group is not null&&group.Key?.Length is >0 and <=128&&group.LeaderKey?.Length<=256&&group.DeputyKey?.Length<=256&&
        group.PreviousLeaderKey?.Length<=256&&group.SuccessionReason?.Length<=64&&
        group.MemoryOperations is not null&&group.MemoryOperations.Length<=64&&group.MemoryOperations.All(o=>o is not null&&o.Id?.Length is >0 and <=128&&o.Fingerprint?.Length==64)&&
        group.Revision>=0&&group.Casualties>=0&&
        group.Members is not null&&group.Members.Length<=256&&group.Members.All(k=>k is {Length:>0 and <=256})&&
        group.Scores is not null&&group.Scores.Length<=256&&group.Scores.All(s=>s is not null&&s.Key?.Length is >0 and <=256&&s.Outcomes is not null&&s.Outcomes.Length<=MaxGroups&&s.LastOrderRevision>=0&&float.IsFinite(s.Damage)&&s.Damage>=0&&float.IsFinite(s.Healing)&&s.Healing>=0)&&
        group.Members.Distinct(System.StringComparer.Ordinal).Count()==group.Members.Length&&
        group.Scores.Select(s=>s.Key).Distinct(System.StringComparer.Ordinal).Count()==group.Scores.Length&&
        group.Notes is not null&&AgentMemoryOperations.Valid(group.Notes)&&group.Strategy is not null&&
        group.ModelStatus?.Length<=64&&group.PersistenceStatus?.Length<=MaxGroups&&
        float.IsFinite(group.Strategy.Aggression)&&group.Strategy.Aggression is >=0 and <=1&&
        float.IsFinite(group.Strategy.RetreatHealthRatio)&&group.Strategy.RetreatHealthRatio is >=.15f and <=.7f;
}
/// <summary>Versioned, bounded checkpoint persistence.</summary>
public static class ArmyOrganizationCodec
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes. The limit counts UTF-8 bytes, not characters.
    /// </summary>
    public const int MaximumBytes=4<<20;
    public static string Write(ArmyOrganization army)
    {
        // Validation runs first, so an invalid army never reaches the serializer.
        if(!ArmyOrganizationValidation.Valid(army))throw new InvalidDataException("Invalid army checkpoint.");
        string json=JsonSerializer.Serialize(army);
        // The size check runs after serializing, so it measures the exact text that is returned.
        if(Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new InvalidDataException("Army checkpoint too large.");
        return json;
    }
    public static ArmyOrganization Read(string json)
    {
        // Checking the size before deserializing stops oversized text from being parsed. A null
        // string throws here from GetByteCount.
        if(Encoding.UTF8.GetByteCount(json)>MaximumBytes)throw new InvalidDataException("Army checkpoint too large.");
        ArmyOrganization? army=JsonSerializer.Deserialize<ArmyOrganization>(json);
        // Deserialize returns null for the JSON literal null, and that case throws the same
        // invalid-checkpoint error as a structural failure.
        return army is not null&&ArmyOrganizationValidation.Valid(army)?army:throw new InvalidDataException("Invalid army checkpoint.");
    }
}
/// <summary>Deterministic creature-template classifier for squad roles.</summary>
public static class SquadRoleClassifier
{
    public static SquadCombatRole Classify(CreatureDefinition creature,System.Collections.Generic.IReadOnlyDictionary<int,SkillDefinition> skills,CombatCore.Attacks.WeaponType weapon)
    {
        // A bow makes the creature ranged from the start. Skills can later set ranged but never
        // clear it.
        bool ranged=weapon==CombatCore.Attacks.WeaponType.Bow;
        // If the creature is null, the weapon alone decides between Ranged and Melee.
        if(creature is not null) foreach(CreatureSkillSlot slot in creature.Skills)
        {
            // An unknown skill id leaves skill null. The null-conditional checks below then skip
            // that slot.
            skills.TryGetValue(slot.SkillId,out SkillDefinition? skill);
            // An area heal returns Support at once, whatever the weapon or the skills seen
            // earlier.
            if(skill?.EffectType==SkillEffectType.HealingArea)return SquadCombatRole.Support;
            // Only active damaging skills count. For example, range 6 with damage 10 sets ranged,
            // but range 5, or damage 0, does not.
            if(skill?.Kind==SkillKind.Active&&skill.Range>=6&&skill.Damage>0)ranged=true;
        }
        return ranged?SquadCombatRole.Ranged:SquadCombatRole.Melee;
    }
}
/// <summary>Route-neutral Commander/squad automation state.</summary>
public sealed record SquadAutomationView
(int CommanderId,int Epoch,bool Automatic,int PauseUntilTick,int ArenaIndex,float CenterX,float CenterZ,
bool CenterPinned,bool PlayerOrderPending,CommanderActivity Activity=CommanderActivity.Patrol,int LastDecisionTick=0);
