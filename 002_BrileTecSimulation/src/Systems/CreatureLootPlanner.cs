/*
 * Plans and spawns creature loot deterministically. Assign runs once per agent, picks its carried
 * weapon, and rolls loot-table entries from seeded streams keyed by entity and creature ids,
 * storing the plan on the agent. Drop runs Assign if needed, builds the sorted list of players
 * allowed to collect, then spawns the weapon and non-bag items as separate pickups and all
 * bag-style items as one container, spread around the corpse. HealthOrbDropPolicy holds orb
 * settings with a hash-based drop roll and range checks.
 */
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
namespace BrileTec.Simulation.Systems;
public static class CreatureLootPlanner
{
    public static void Assign(SimulationContext context, AIAgentState agent)
    {
        // The flag is set before the creature lookup, so an agent with a missing template is never
        // retried.
        if (agent.LootPlanAssigned) return;
        agent.LootPlanAssigned = true;
        if (!context.GameData.TryGetCreature(agent.CreatureTemplateId,out var creature)) return;
        agent.RunEntrySpeedRatio=Math.Clamp(creature.RunEntrySpeedRatio,1.05f,1.4f);
        // Humanoid when no spec is found, its rig id is empty, or the rig is "humanoid"; only
        // these get a carried weapon.
        bool humanoid=!context.GameData.TryGetCreatureSpec(creature.CreatureSpecId??"",out var spec)||string.IsNullOrEmpty(spec.RigId)||spec.RigId=="humanoid";
        if(humanoid)
        {
            // The authored weapon is kept only if its template exists and matches the equipped
            // weapon type; otherwise the per-type default from ResolveWeapon is tried, which is 0
            // for unlisted types.
            int weapon=creature.CarriedWeaponTemplateId; if(!context.ItemTemplates.TryGet(weapon,out var item)||item.WeaponType!=agent.EquippedWeaponType) weapon=ResolveWeapon(agent.EquippedWeaponType);
            if(context.ItemTemplates.TryGet(weapon,out var carried)&&carried.WeaponType==agent.EquippedWeaponType&&!carried.AdminBound) agent.CarriedWeaponTemplateId=weapon;
        }
        // Companions and summons may still carry a weapon but never get a loot plan.
        if(agent.IsCompanion||agent.IsSummonedUnit||agent.SummonLifetimeTicks>0) return;
        // Streams are keyed by entity and creature ids (plus the table index below), so an agent
        // always rolls the same plan whenever this runs.
        var carrierRng=context.AuthoritativeRng.CreateScopedStream(0x4C504C31u,0,agent.EntityId,creature.Id,0);
        if(carrierRng.NextFloat()>=Math.Clamp(creature.LootCarrierChance,0f,1f)) return;
        var plan=new List<PlannedCreatureDrop>();
        for(int i=0;i<creature.LootTable.Count&&plan.Count<16;i++)
        {
            var entry=creature.LootTable[i]; if(entry.ItemTemplateId<=0||entry.Weight<=0||!float.IsFinite(entry.Weight)||!context.ItemTemplates.TryGet(entry.ItemTemplateId,out var item)||item.AdminBound) continue;
            var rng=context.AuthoritativeRng.CreateScopedStream(0x4C504C32u,0,agent.EntityId,creature.Id,i);
            // Weight is an independent drop chance per entry, not a share of a total; a weight of
            // 1 or more always drops.
            if(rng.NextFloat()>=Math.Clamp(entry.Weight,0f,1f)) continue;
            // Quantities are clamped to 1..999 and max is raised to min when lower, e.g. Min 0,
            // Max 0 gives 1.
            int min=Math.Clamp(entry.MinQuantity,1,999),max=Math.Clamp(entry.MaxQuantity,min,999),q=min==max?min:rng.NextInt(min,max+1);
            plan.Add(new(entry.ItemTemplateId,q,ResolveStyle(item,entry.DropPresentation??WorldDropPresentation.Auto)));
        }
        agent.PlannedLoot=Array.AsReadOnly(plan.ToArray());
    }
    public static int ResolveWeapon(WeaponType type)=>type switch{WeaponType.Sword=>1002,WeaponType.Twinblade=>1040,WeaponType.Hyperdash=>1041,WeaponType.Mattock=>1006,WeaponType.TwinSpears=>1042,_=>0};
    public static WorldDropPresentation ResolveStyle(ItemTemplate item,WorldDropPresentation authored)
    {
        if(authored==WorldDropPresentation.CarriedBag) return authored;
        string category=item.Category;
        // Non-equippable items, items with no slot bits outside the 0xFFE7 mask, and ring, amulet
        // or neck categories become SmallItem; other equipment becomes CarriedBag, and an authored
        // Auto goes through this same test.
        bool bag=!item.IsEquippable||((int)item.EquipSlots&0xFFE7)==0||category.Contains("Ring",StringComparison.OrdinalIgnoreCase)||category.Contains("Amulet",StringComparison.OrdinalIgnoreCase)||category.Contains("Neck",StringComparison.OrdinalIgnoreCase);
        return bag?WorldDropPresentation.SmallItem:WorldDropPresentation.CarriedBag;
    }
    public static void Drop(SimulationContext context,AIAgentState agent,int killerId,int tick,int lifetimeTicks,int settleTicks)
    {
        if(agent.LootEmitted) return;
        // LootEmitted is set before the killer and summon checks, so a death without a valid
        // killer still uses up the single drop.
        Assign(context,agent); agent.LootEmitted=true;
        if(killerId<=0||agent.IsCompanion||agent.IsSummonedUnit||agent.SummonLifetimeTicks>0) return;
        IEnumerable<int> eligibleSource=context.PartyService.TryGetPartyForPlayer(killerId,out var party)?party.MemberPlayerIds:new[]{killerId};
        // Appending the killer keeps them eligible even if the party list omits them; sorting
        // gives a stable order.
        var eligible=eligibleSource.Append(killerId).Where(id=>context.WaveParticipation.Allows(context,id,agent.EntityId)).Distinct().Order().ToArray();
        int expire=tick+Math.Max(1,lifetimeTicks), collectible=tick+Math.Max(0,settleTicks);
        var origin=new Vector3(agent.X,0f,agent.Z); int ordinal=0;
        Vector3 Target()
        {
            // Drops follow a golden-angle spiral started by entity id; ordinal increments before
            // the radius, so the first sits 0.35 out and from the sixth on the radius stays 1.0.
            float centerAngle=agent.EntityId*2.399963f,angle=centerAngle+ordinal++*2.399963f,radius=0.22f+MathF.Min(ordinal,6)*0.13f;
            var target=origin+new Vector3(MathF.Cos(angle),0f,MathF.Sin(angle))*radius;
            var grid=context.GetGridForArena(agent.ArenaIndex)??context.GetGridForPosition(agent.X,agent.Z);
            // If any of eight samples along the line is unwalkable, or the target lands in another
            // arena, the drop goes to the corpse position.
            if(grid!=null) for(int step=1;step<=8;step++) { var sample=Vector3.Lerp(origin,target,step/8f); if(!grid.IsWalkable(sample.X,sample.Z)) return origin; }
            return context.MultiArena is not { } layout||layout.GetArenaIndex(target.X,target.Z)==agent.ArenaIndex?target:origin;
        }
        // Height is 55% of the agent's height but at least 0.3, e.g. height 2 gives 1.1.
        DropPresentationSnapshot Presentation(WorldDropPresentation style)=>new(style,agent.EntityId,agent.X,MathF.Max(0.3f,agent.Height*0.55f),agent.Z,collectible,expire,eligible);
        void Add(int template,int quantity,WorldDropPresentation style)
        {
            var pickup=context.CreateWorldPickup(template,quantity,Target(),tick,1.2f,true,-1,WorldDropLifecycle.CreatureLoot(killerId,int.MaxValue,expire,collectible)); pickup.Presentation=Presentation(style);
        }
        var bagStacks=new List<LootStack>();
        if(agent.CarriedWeaponTemplateId>0) Add(agent.CarriedWeaponTemplateId,1,WorldDropPresentation.EquippedModel);
        foreach(var drop in agent.PlannedLoot) if(drop.Style==WorldDropPresentation.CarriedBag) bagStacks.Add(new(drop.TemplateId,drop.Quantity,0)); else Add(drop.TemplateId,drop.Quantity,drop.Style);
        if(bagStacks.Count>0)
        {
            var bag=context.CreateLootContainer(Target(),tick,expire,killerId,int.MaxValue,bagStacks);
            foreach(var stack in bagStacks) context.WorldLab?.RecordItemFlow(stack.TemplateId,stack.Quantity,"creature bag loot");
            bag.Presentation=Presentation(WorldDropPresentation.CarriedBag);
        }
    }
}
public sealed record HealthOrbDropPolicy(float NormalChance=.10f,float EliteChance=1f,float HealFraction=.10f,float HealSeconds=3f,int Pulses=6,float CollectionRadius=2f,float SettleSeconds=1.2f,float LifetimeSeconds=30f)
{
    public bool ShouldDrop(uint seed,bool elite)
    {
        // The offset seed is mixed with the 32-bit MurmurHash3 finalizer so nearby seeds give
        // unrelated rolls.
        uint n=seed+0x9e3779b9u;n=(n^(n>>16))*0x85ebca6bu;n=(n^(n>>13))*0xc2b2ae35u;n^=n>>16;
        // The top 24 bits map to [0, 1), so chance 1 always drops and 0 never does.
        return (n>>8)/16777216f<(elite?EliteChance:NormalChance);
    }
    internal void Validate()
    {
        if(!float.IsFinite(NormalChance)||NormalChance<0||NormalChance>1||!float.IsFinite(EliteChance)||EliteChance<0||EliteChance>1||!float.IsFinite(HealFraction)||HealFraction<=0||HealFraction>1||!float.IsFinite(HealSeconds)||HealSeconds<=0||HealSeconds>30||Pulses<1||Pulses>60||!float.IsFinite(CollectionRadius)||CollectionRadius<=0||CollectionRadius>5||!float.IsFinite(SettleSeconds)||SettleSeconds<0||SettleSeconds>5||!float.IsFinite(LifetimeSeconds)||LifetimeSeconds<=0||LifetimeSeconds>120) throw new ArgumentOutOfRangeException(nameof(HealthOrbDropPolicy));
    }
}
public sealed record WorldHealthOrbState(int PickupId,PlayerState Owner,int Generation,int ExpireTick);
