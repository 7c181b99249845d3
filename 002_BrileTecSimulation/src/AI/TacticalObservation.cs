/*
 * Builds, per observer, a cached list of nearby friendly and hostile groups ("concentrations") and
 * a count of friendly agents committed to each target. Observe queries agents and players within
 * the radius, scores each one's power, then joins members into groups with a union-find. Two
 * members are joined when they match on battle, side, owner and friendliness, are within 8 units,
 * and have line of sight and walkable ground between them. A 16-unit grid limits which pairs get
 * checked. When constructed with a reference capture, every public instance method delegates to it
 * and the local caches stay unused.
 */
using System.Numerics;
using CombatCore.Geometry;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI;

/// <summary>Terminology-neutral friend/enemy company模型。</summary>
public sealed class TacticalObservation
{
    /// <summary>
    /// Views refresh once per epoch of this many ticks; ticks 20–29 share epoch 2, so calls within
    /// it return the cached groups.
    /// </summary>
    public const int RefreshTicks = 10;
    public const float ObservationRadius = 30f;
    /// <summary>
    /// Null for the public constructor; when set, Remove, Clear, CommittedDefenders and Observe
    /// forward to it.
    /// </summary>
    private readonly ITacticalObservationCapture _referenceCapture;

    /// <summary>检查成对候选数（性能基准诊断）。</summary>
    internal long CandidatePairs { get; private set; }
    /// <summary>检查可连通性/视线数（性能基准诊断）。</summary>
    internal long ConnectivityChecks { get; private set; }

    /// <summary>
    /// Keyed by observer entity id; each view holds that observer's last groups and defender
    /// counts.
    /// </summary>
    private readonly Dictionary<int, View> _views=new();
    private readonly List<Member> _members=new(128);
    private readonly List<(int Id,float DistanceSquared)> _nearby=new(128);
    /// <summary>
    /// These arrays are indexed by position in _members and are resized together in Observe.
    /// </summary>
    private WeightedGroupMember[] _geometry=new WeightedGroupMember[128];
    private int[] _parents=new int[128];
    private int[] _cellNext=new int[128];
    private int[] _counts=new int[128], _offsets=new int[128], _written=new int[128], _ranged=new int[128], _support=new int[128];
    /// <summary>
    /// Head of each grid cell's linked list of member indices; _cellNext chains to the next index,
    /// with -1 ending the chain.
    /// </summary>
    private readonly Dictionary<(int,int),int> _cellHeads=new();
    private readonly List<int> _candidates=new(128);
    /// <summary>
    /// Members whose position could not be mapped to a cell; they are paired with every later
    /// member.
    /// </summary>
    private readonly List<int> _unindexed=new();

    public TacticalObservation()
    {
    }

    internal TacticalObservation(ITacticalObservationCapture referenceCapture)
    {
        _referenceCapture=referenceCapture ?? throw new ArgumentNullException(nameof(referenceCapture));
    }

    public void Remove(int actorId)
    {
        if(_referenceCapture!=null){_referenceCapture.Remove(actorId);return;}
        _views.Remove(actorId);
    }

    public void Clear()
    {
        if(_referenceCapture!=null){_referenceCapture.Clear();return;}
        _views.Clear();
    }

    /// <summary>
    /// Reads the counts from the observer's last refreshed epoch, and returns 0 when there is no
    /// view or no entry for the target.
    /// </summary>
    public int CommittedDefenders(int observerId,int targetId)
        => _referenceCapture==null
            ? _views.TryGetValue(observerId,out var view)&&view.Defenders.TryGetValue(targetId,out var count)?count:0
            : _referenceCapture.CommittedDefenders(observerId,targetId);

    public IReadOnlyList<TacticalConcentration> Observe(AIAgentState observer, Behaviors.AIBehaviorContext context, int tick)
    {
        if(_referenceCapture!=null)return _referenceCapture.Observe(observer,context,tick);
        if(!_views.TryGetValue(observer.EntityId,out var view))_views[observer.EntityId]=view=new View();
        int epoch=tick/RefreshTicks;
        if(view.Epoch==epoch)return view.Groups;
        // Clearing the view here makes the returned list a live buffer: earlier callers see it
        // rewritten on the next epoch.
        view.Epoch=epoch;view.Groups.Clear();view.Defenders.Clear();_members.Clear();_nearby.Clear();
        var sim=context.Simulation;
        var arena=context.ResolveArenaLayout(observer.X,observer.Z,observer.ArenaIndex);
        sim.QueryAgentsInRadius(observer.Position,ObservationRadius,_nearby,-1);
        foreach(var (id,_) in _nearby)
        {
            // Skips dead, unspawned and unobservable agents, and agents in another arena or
            // battle.
            if(sim.GetAgentIfExists(id) is not {} member||!member.IsAlive||!member.IsSpawned||member.ArenaIndex!=observer.ArenaIndex||member.BattleId!=observer.BattleId||!context.CanObserve(observer,id,out var position))continue;
            // MaxHealth is floored at 1 to avoid dividing by zero; the fraction is then clamped to
            // 0..1.
            float health=Math.Clamp(member.Vitals.Health/MathF.Max(1f,member.Vitals.MaxHealth),0f,1f);
            sim.GameData.Creatures.TryGetValue(member.CreatureTemplateId,out var definition);
            var role=SquadRoleClassifier.Classify(definition,sim.GameData.Skills,member.EquippedWeaponType);
            bool support=role==SquadCombatRole.Support;
            // An agent still on attack cooldown counts at 0.65 readiness.
            float readiness=member.State.AttackCooldownRemaining<=0?1f:.65f;
            bool friendly=!DiplomacyResolver.AreAgentsOpposed(sim,observer,member);
            int tacticalTarget=member.TacticalOrder?.TargetId??member.State.TargetEntityId;
            // Friendly agents other than the observer that aim at a target are tallied as
            // defenders of it, using the order's target first and the state's target otherwise.
            // Those aiming elsewhere than the observer's target drop to 0.65×readiness (0.4225 if
            // also cooling down).
            if(friendly&&member.EntityId!=observer.EntityId&&tacticalTarget>0)
            {
                view.Defenders.TryGetValue(tacticalTarget,out int committed);
                view.Defenders[tacticalTarget]=committed+1;
                if(tacticalTarget!=observer.State.TargetEntityId)readiness*=.65f;
            }
            // Example: health 100 at full health, damage 20, ready, not support:
            // sqrt(100)+20×1×1=30, floored at 1, then scaled by morale clamped to 0.5..1.5.
            float power=MathF.Max(1f,MathF.Sqrt(MathF.Max(0f,member.Vitals.Health))+MathF.Max(0f,member.Agent.AttackDamage)*(.5f+.5f*health)*readiness+(support?3:0))*Math.Clamp(member.MoraleCourageScale(tick),.5f,1.5f);
            _members.Add(new(id,false,new(member.X,member.Z),power,member.ArenaIndex,member.BattleId,member.TeamId,member.OwnerPlayerId,role==SquadCombatRole.Ranged,support,friendly));
        }
        _nearby.Clear();
        sim.QueryPlayersInRadius(observer.Position,ObservationRadius,_nearby,-1);
        foreach(var (id,_) in _nearby)
        {
            if(sim.GetPlayerIfExists(id) is not {} player||!player.IsAlive||!player.IsSpawned||player.ArenaIndex!=observer.ArenaIndex||!context.CanObserve(observer,id,out var position))continue;
            float power=MathF.Sqrt(MathF.Max(0f,player.Vitals.Health))+MathF.Max(0f,player.CombatStats.Attack);
            // A player is its own owner and takes the observer's battle id; it counts as friendly
            // when the observer cannot damage it.
            _members.Add(new(id,true,new(player.X,player.Y),MathF.Max(1f,power),player.ArenaIndex,observer.BattleId,player.TeamId,id,false,false,!DiplomacyResolver.CanAgentDamagePlayer(sim,observer,player)));
        }
        // Agents come before players and each kind is ordered by id, so grouping does not depend
        // on query order.
        _members.Sort((a,b)=>a.Player==b.Player?a.Id.CompareTo(b.Id):a.Player.CompareTo(b.Player));
        var summary=default(WeightedGroupSummary);
        // Grows every scratch array to twice the member count in one step.
        if(_parents.Length<_members.Count){int grown=_members.Count*2;
            Array.Resize(ref _parents,grown);Array.Resize(ref _geometry,grown);Array.Resize(ref _cellNext,grown);Array.Resize(ref _counts,grown);Array.Resize(ref _offsets,grown);Array.Resize(ref _written,grown);Array.Resize(ref _ranged,grown);Array.Resize(ref _support,grown);}
        var grid=context.ResolveNavigationGrid(observer.X,observer.Z,observer.ArenaIndex);
        for(int i=0;i<_members.Count;++i)_parents[i]=i;
        bool spatialIndex=CanSpatialIndexPrune();_cellHeads.Clear();_unindexed.Clear();
        // Each member is compared only with earlier members, so every pair is considered once.
        for(int i=0;i<_members.Count;++i){var current=_members[i];
            (int,int) cell=default;bool indexed=spatialIndex&&TryCell(current.Position,out cell);
            if(spatialIndex){_candidates.Clear();if(indexed){
                // A 16-unit cell with its 8 neighbours covers any partner within 8 units; only
                // earlier members are in the cells yet.
                for(int x=-1;x<=1;++x)for(int z=-1;z<=1;++z)if(_cellHeads.TryGetValue((cell.Item1+x,cell.Item2+z),out int head))for(int n=head;n>=0;n=_cellNext[n])_candidates.Add(n);
                // Sorting keeps candidates in the same ascending order the brute-force loop would
                // use.
                _candidates.AddRange(_unindexed);_candidates.Sort();
            }else for(int n=0;n<i;++n)_candidates.Add(n);}
            int count=spatialIndex?_candidates.Count:i;
            for(int pairIndex=0;pairIndex<count;++pairIndex)
            {
                int candidate=spatialIndex?_candidates[pairIndex]:pairIndex;CandidatePairs++;
                // 64 is the squared join distance, i.e. 8 units.
                var other=_members[candidate];if(current.Battle!=other.Battle||current.Side!=other.Side||current.Owner!=other.Owner||current.Friendly!=other.Friendly||Vector2.DistanceSquared(current.Position,other.Position)>64f)continue;
                // Pairs already in one group skip the costly line-of-sight and walkability tests.
                int a=Root(i),b=Root(candidate);if(a==b)continue;ConnectivityChecks++;
                if(arena!=null&&!WallCollisionHelper.HasLineOfSight(arena,current.Position.X,current.Position.Y,other.Position.X,other.Position.Y))continue;
                bool walkable=true;
                // Samples eight evenly spaced points toward the partner, ending at its position;
                // any unwalkable point blocks the join.
                if(grid!=null)for(int step=1;step<=8;++step){var point=Vector2.Lerp(current.Position,other.Position,step/8f);if(!grid.IsWalkable(point.X,point.Y)){walkable=false;break;}}
                if(walkable)_parents[a]=b;
            }
            // Inserted only after its own checks, so later members find it as an earlier
            // candidate.
            if(spatialIndex){if(indexed){_cellNext[i]=_cellHeads.TryGetValue(cell,out int head)?head:-1;_cellHeads[cell]=i;}else _unindexed.Add(i);}
        }
        Array.Clear(_counts,0,_members.Count);Array.Clear(_written,0,_members.Count);Array.Clear(_ranged,0,_members.Count);Array.Clear(_support,0,_members.Count);
        // Compresses every member directly to its root and counts members, ranged and support per
        // root.
        for(int i=0;i<_members.Count;++i){int root=Root(i);_parents[i]=root;_counts[root]++;if(_members[i].Ranged)_ranged[root]++;if(_members[i].Support)_support[root]++;}
        // Prefix sums give each root a contiguous slice of _geometry.
        int total=0;for(int i=0;i<_members.Count;++i){_offsets[i]=total;total+=_counts[i];}
        for(int i=0;i<_members.Count;++i){int root=_parents[i];var m=_members[i];_geometry[_offsets[root]+_written[root]++]=new(m.Position,m.Power);}
        // Group identity (battle, side, owner, friendliness) comes from the root member; groups
        // that TrySummarize rejects are dropped.
        for(int root=0;root<_members.Count;++root){int count=_counts[root];if(count==0||!WeightedGroupGeometry.TrySummarize(_geometry.AsSpan(_offsets[root],count),out summary))continue;var m=_members[root];view.Groups.Add(new(m.Battle,m.Side,m.Owner,summary.Center.X,summary.Center.Y,summary.Spread,summary.TotalPower,count,_ranged[root],_support[root],m.Friendly));}
        // Strongest first, ties broken by centre X then Z, which Strongest relies on.
        view.Groups.Sort((a,b)=>{int c=b.Power.CompareTo(a.Power);if(c!=0)return c;int d=a.CenterX.CompareTo(b.CenterX);return d==0?a.CenterZ.CompareTo(b.CenterZ):d;});
        return view.Groups;
    }

    /// <summary>
    /// Path halving: each visited node is pointed at its grandparent while walking to the root.
    /// </summary>
    private int Root(int index){while(_parents[index]!=index){_parents[index]=_parents[_parents[index]];index=_parents[index];}return index;}
    private static bool TryCell(Vector2 position, out (int X,int Y) cell)
    {
        double cx=Math.Floor(position.X/16d), cz=Math.Floor(position.Y/16d);
        // The range check keeps the cast to int from overflowing; NaN or infinite coordinates
        // yield no cell.
        if(double.IsFinite(cx)&&double.IsFinite(cz)&&cx>-2147483648d&&cx<2147483647d&&cz>-2147483648d&&cz<2147483647d){cell=((int)cx,(int)cz);return true;}
        cell=default;return false;
    }
    /// <summary>
    /// Returns false only when every member has a cell and all fit in a 2×2 block of cells, where
    /// the grid would prune nothing and a plain scan of earlier members is used.
    /// </summary>
    private bool CanSpatialIndexPrune()
    {
        int minX=int.MaxValue,minZ=int.MaxValue,maxX=int.MinValue,maxZ=int.MinValue;
        foreach(var member in _members)
        {
            if(!TryCell(member.Position,out var cell))return true;
            minX=Math.Min(minX,cell.X);maxX=Math.Max(maxX,cell.X);minZ=Math.Min(minZ,cell.Y);maxZ=Math.Max(maxZ,cell.Y);
            if((long)maxX-minX>1||(long)maxZ-minZ>1)return true;
        }
        return false;
    }

    /// <summary>
    /// Copies at most two matching groups (fewer if output is shorter), in list order, and sums the
    /// power of the rest into residualPower.
    /// </summary>
    public static int Strongest(IReadOnlyList<TacticalConcentration> groups, bool friendly, Span<TacticalConcentration> output, out float residualPower)
    {
        int count=0;
        residualPower=0f;
        for(int i=0;i<groups.Count;++i)
        {
            var group=groups[i];
            if(group.Friendly!=friendly)continue;
            if(count<Math.Min(2,output.Length))output[count++]=group;
            else residualPower+=group.Power;
        }
        return count;
    }

    /// <summary>
    /// Each group adds power/(1+0.15·d²+spread), with enemies weighted 1.25× negative; power 10 at
    /// distance 5 with spread 0.5 gives ±1.905, or −2.38 for an enemy.
    /// </summary>
    public static float SafetyAt(IReadOnlyList<TacticalConcentration> groups, Vector2 position)
    {
        float score=0f;
        for(int i=0;i<groups.Count;++i)
        {
            var group=groups[i];
            float distance=Vector2.Distance(position,new(group.CenterX,group.CenterZ));
            float pressure=group.Power/(1f+distance*distance*.15f+group.Spread);
            score+=group.Friendly?pressure:-pressure*1.25f;
        }
        return score;
    }

    private sealed class View
    {
        /// <summary>
        /// -1 never equals a real epoch for non-negative ticks, so the first Observe always
        /// computes.
        /// </summary>
        public int Epoch=-1;
        public readonly List<TacticalConcentration> Groups=new(16);
        public readonly Dictionary<int,int> Defenders=new();
    }

    /// <summary>
    /// Side holds the team id; Owner is the owner player id for agents and the player's own id for
    /// players.
    /// </summary>
    private readonly record struct Member(int Id,bool Player,Vector2 Position,float Power,int Arena,int Battle,int Side,int Owner,bool Ranged,bool Support,bool Friendly);
}
