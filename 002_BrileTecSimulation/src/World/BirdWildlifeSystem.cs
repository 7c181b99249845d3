using System.Numerics;
using BrileTec.Simulation.Combat;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Procedural;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.World;

/// <summary>Server-owned wildlife entities in forested arenas, dormant/non-spawning in Cart.</summary>
public sealed class BirdWildlifeSystem
{
    /// <summary>
    /// Initialize seats birds only on the first seven perches of each arena, in perch-list order;
    /// any later perches in that arena stay empty but can still be flown to.
    /// </summary>
    public const int MaxPerArena = 7;
    public const float HitRadius = 0.19f;

    private readonly SimulationContext _context;
    /// <summary>
    /// Every duration in the system is written in seconds and multiplied by this value to get
    /// ticks.
    /// </summary>
    private readonly int _tickRate;
    private bool _initialized;
    /// <summary>
    /// Dead birds stay in this list, so their PerchIndex keeps blocking that perch in ChoosePerch
    /// until they are replaced.
    /// </summary>
    private readonly List<BirdState> _birds = [];
    private readonly List<BirdPerch> _perches = [];
    /// <summary>
    /// Reused buffer that Update refills once per tick; PlayerNear and ChoosePerch read it, so
    /// between Updates they see the players as they were at the last Update.
    /// </summary>
    private readonly List<PlayerState> _players = [];

    public BirdWildlifeSystem(SimulationContext context, int tickRate)
    {
        _context = context;
        // Clamping to at least 1 keeps second-to-tick conversions non-zero and keeps the division
        // by _tickRate in UpdateDead from dividing by zero.
        _tickRate = Math.Max(1, tickRate);
    }
    public IReadOnlyList<BirdState> Birds => _birds;

    /// <summary>
    /// The order of the writes below is the record layout, so reordering, adding or removing a
    /// write changes the byte stream.
    /// </summary>
    internal void WriteState(BinaryWriter writer)
    {
        // A system with no birds writes nothing, not even the tag string.
        if (_birds.Count == 0) return;
        writer.Write("bird-wildlife-v1");
        writer.Write(_initialized); writer.Write(_tickRate);
        writer.Write(_birds.Count);
        foreach (var bird in _birds)
        {
            writer.Write(bird.EntityId); writer.Write(bird.ArenaIndex); writer.Write(bird.IsAlive); writer.Write((byte)bird.Activity);
            writer.Write(bird.PerchIndex); writer.Write(bird.Palette);
            Write(bird.Position); Write(bird.Velocity); Write(bird.From); Write(bird.Destination); Write(bird.ControlA); Write(bird.ControlB);
            writer.Write(bird.Heading); writer.Write(bird.DestinationHeading); writer.Write(bird.PhaseTick); writer.Write(bird.LandTick);
            writer.Write(bird.LeaveTick); writer.Write(bird.ReturnTick); writer.Write(bird.Revision); writer.Write(bird.Startled);
        }

        // Writes a vector as three floats in X, Y, Z order.
        void Write(Vector3 value)
        {
            writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z);
        }
    }

    /// <summary>
    /// _players is left alone because Update refills it each tick; clearing _initialized makes the
    /// next Update replan perches.
    /// </summary>
    public void Reset()
    {
        _birds.Clear(); _perches.Clear(); _initialized = false;
    }

    /// <summary>
    /// Linear search by entity id. Dead birds are still listed, so they can be found until they are
    /// replaced; returns null when no bird has the id.
    /// </summary>
    public BirdState? Find(int id)
    {
        foreach (var bird in _birds) if (bird.EntityId == id) return bird;
        return null;
    }

    /// <summary>
    /// Counts birds per arena as the perches are walked. The running count becomes the bird's
    /// variation, 0 to 6, which staggers palettes and first departures within each arena.
    /// </summary>
    public void Initialize(IReadOnlyList<BirdPerch> perches)
    {
        Reset();
        _initialized = true;
        _perches.AddRange(perches);
        var counts = new Dictionary<int, int>();
        for (var i = 0; i < _perches.Count; i++)
        {
            var perch = _perches[i];
            counts.TryGetValue(perch.ArenaIndex, out var count);
            if (count >= MaxPerArena) continue;
            counts[perch.ArenaIndex] = count + 1;
            _birds.Add(Create(i, _context.CurrentTick, count));
        }
    }

    /// <summary>
    /// The bird sits 0.105 above the perch point. Example with variation 4 and tickRate 30: Palette
    /// is 4 % 3 = 1, and LeaveTick is tick + (8 + 8) * 30 = tick + 480.
    /// </summary>
    private BirdState Create(int perchIndex, int tick, int variation)
    {
        var perch = _perches[perchIndex];
        // Wildlife always receives a fresh identity.
        return new(_context.AllocateWildlifeIdentity(), perch.ArenaIndex)
        {
            PerchIndex = perchIndex,
            TreeIndex = perch.TreeIndex,
            Branch = perch.Branch,
            Position = perch.Position + Vector3.UnitY * 0.105f,
            Heading = perch.Heading,
            DestinationHeading = perch.Heading,
            Palette = (byte)(variation % 3),
            PhaseTick = tick,
            LeaveTick = tick + (8 + variation * 2) * _tickRate,
        };
    }

    public void Update()
    {
        // Hard Cart-only boundary: never bind/read maze geometry or constrain its players.
        if (_context.LastCartScene is not null) return;
        // The first Update after construction or Reset plans perches from the context and seats
        // the birds.
        if (!_initialized) Initialize(PlanPerches(_context));
        _context.ReadPlayers(_players);
        var tick = _context.CurrentTick;
        for (var i = 0; i < _birds.Count; i++)
        {
            var bird = _birds[i];
            // Once ReturnTick has passed and no player is within 20 horizontal units of the home
            // perch, the dead bird is replaced by a new entity with a new id. The replacement
            // starts 12,3,12 away and flies back to the same perch. Passing the old Palette as the
            // variation keeps the colour, because a palette of 0 to 2 survives % 3. BeginFlight
            // overwrites the LeaveTick set by Create.
            if (!bird.IsAlive) { UpdateDead(bird, tick); if (tick >= bird.ReturnTick && !PlayerNear(_perches[bird.PerchIndex].Position, bird.ArenaIndex,20)) { var reborn = Create(bird.PerchIndex, tick, bird.Palette); _birds[i] = reborn; reborn.Position += new Vector3(12,3,12); BeginFlight(reborn, bird.PerchIndex, tick); } continue; }
            // The threat defaults to the bird's own position. A bird flagged by Startle counts as
            // frightened even with no player nearby.
            var threat = bird.Position; var frightened = bird.Startled;
            // The first qualifying player within 6 units becomes the threat, not the nearest one.
            foreach (var p in _players) if (p.IsAlive && p.IsSpawned && p.ArenaIndex == bird.ArenaIndex)
            {
                // A player's X and Y are used as world X and Z. Taking the bird's height makes the
                // range test horizontal.
                var playerPoint = new Vector3(p.X, bird.Position.Y, p.Y);
                if(Vector3.DistanceSquared(playerPoint, bird.Position)>=6f*6f) continue;
                threat = playerPoint; frightened = true; break;
            }
            // Only perched birds react; a flying bird ignores threats until it reaches its
            // destination.
            if (bird.Activity == BirdActivity.Perched && (frightened || tick >= bird.LeaveTick))
            {
                var target = ChoosePerch(bird, threat, frightened);
                // With no free perch, a frightened bird flies a loop back to its own perch, and a
                // calm one tries again in two seconds.
                if (target >= 0) BeginFlight(bird, target, tick);
                else if (frightened) BeginEscapeLoop(bird, threat, tick); else bird.LeaveTick = tick + 2 * _tickRate;
            }
            // The flag is cleared on every tick for living birds, so a Startle call affects only
            // the next Update.
            bird.Startled = false;
            if (bird.Activity != BirdActivity.Flying) continue;
            // Flight progress from 0 to 1. Example: PhaseTick 100, LandTick 160 and tick 130 give
            // f = 30 / 60 = 0.5. The Max guards against a zero-length flight.
            var f = Math.Clamp((tick - bird.PhaseTick) / (float)Math.Max(1, bird.LandTick - bird.PhaseTick), 0, 1);
            var oldPosition = bird.Position; var inv = 1-f;
            // Cubic Bezier from From through ControlA and ControlB to Destination.
            bird.Position = bird.From*(inv*inv*inv)+bird.ControlA*(3*inv*inv*f)+bird.ControlB*(3*inv*f*f)+bird.Destination*(f*f*f);
            // Per-tick displacement times tick rate gives units per second.
            bird.Velocity = (bird.Position-oldPosition)*_tickRate;
            // Heading changes only with noticeable horizontal motion, so near-vertical movement
            // keeps the last heading. Atan2(X, Z) measures from +Z toward +X.
            if (bird.Velocity.X*bird.Velocity.X+bird.Velocity.Z*bird.Velocity.Z>0.001f) bird.Heading = MathF.Atan2(bird.Velocity.X,bird.Velocity.Z);
            if (f < 1) continue;
            // A player within 7 units of the landing spot turns the arrival into another escape
            // loop instead of a landing.
            if (PlayerNear(bird.Destination, bird.ArenaIndex, 7)) BeginEscapeLoop(bird, threat, tick);
            else { bird.Activity = BirdActivity.Perched; bird.PhaseTick = tick; bird.Heading = bird.DestinationHeading; bird.Velocity = Vector3.Zero; bird.Revision++; }
        }
    }
    /// <summary>
    /// Scans every other perch, starting after the current one and wrapping. It returns -1 when
    /// every candidate is in another arena, near a player, held by another bird, under 2 units away
    /// or over 65 away. Ties keep the earlier candidate in scan order.
    /// </summary>
    private int ChoosePerch(BirdState bird, Vector3 threat, bool frightened)
    {
        var best = -1; var bestScore = float.MinValue;
        for (var offset = 1; offset <= _perches.Count; offset++)
        {
            var candidateIndex = (bird.PerchIndex + offset) % _perches.Count;
            var candidate = _perches[candidateIndex];
            if (candidateIndex == bird.PerchIndex || candidate.ArenaIndex != bird.ArenaIndex || PlayerNear(candidate.Position, candidate.ArenaIndex, 7)) continue;
            var occupied = false; foreach (var other in _birds) if (!ReferenceEquals(other, bird) && other.PerchIndex == candidateIndex) occupied = true;
            if (occupied) continue;
            var distance = Vector3.DistanceSquared(bird.Position, candidate.Position);
            if (distance is < 4 or > 65*65) continue;
            // Avoidance outweighs ordinary path length when the bird is frightened.
            var score = frightened ? Vector3.DistanceSquared(threat, candidate.Position) - distance * 0.2f : -distance;
            if (score > bestScore) { bestScore = score; best = candidateIndex; }
        }
        return best;
    }
    /// <summary>
    /// Horizontal distance only, with a strict less-than against the radius.
    /// </summary>
    private bool PlayerNear(Vector3 position, int arena, float radius)
    {
        foreach (var p in _players) if (p.IsAlive && p.IsSpawned && p.ArenaIndex==arena && Vector2.DistanceSquared(new(position.X,position.Z),new(p.X,p.Y)) < radius*radius) return true;
        return false;
    }
    /// <summary>
    /// Takeoff bends out along the old perch's Outward direction even when the bird is not on that
    /// perch, because From is the current position.
    /// </summary>
    private void BeginFlight(BirdState bird, int index, int tick)
    {
        var from = _perches[bird.PerchIndex]; var to = _perches[index];
        bird.PerchIndex = index; bird.TreeIndex = to.TreeIndex; bird.Branch = to.Branch; bird.From = bird.Position;
        bird.Destination = to.Position + Vector3.UnitY*0.105f; bird.DestinationHeading = to.Heading;
        var outbound = Outward(from.Heading); var runway = Outward(to.Heading);
        bird.ControlA = bird.From + outbound * 1.5f + Vector3.UnitY * 2.5f;
        bird.ControlB = bird.Destination + runway * 1.5f + Vector3.UnitY * 2.5f;
        bird.Activity = BirdActivity.Flying; bird.PhaseTick = tick;
        // The flight lasts distance / 6 seconds, clamped to 1.5 to 10. Example: 30 units at
        // tickRate 30 gives 5 seconds, or 150 ticks.
        bird.LandTick = tick + (int)(Math.Clamp(Vector3.Distance(bird.From, bird.Destination)/6,1.5f,10)*_tickRate);
        // After landing the bird waits 8 + EntityId % 9 seconds, between 8 and 16 for non-negative
        // ids, so birds spread out their departures.
        bird.LeaveTick = bird.LandTick + (8 + bird.EntityId % 9) * _tickRate; bird.Revision++;
    }

    /// <summary>
    /// A horizontal unit vector a quarter turn from the heading, using the same sin/cos(X, Z)
    /// convention as the Atan2 in Update.
    /// </summary>
    private static Vector3 Outward(float heading) => new Vector3(MathF.Sin(heading - MathF.PI * 0.5f),0,MathF.Cos(heading - MathF.PI * 0.5f));

    /// <summary>
    /// BeginFlight to the current perch sets From, Destination and timing first. The control points
    /// are then replaced so the path bulges 8 units away from the threat and 3 up, with a fixed
    /// 4-second flight and an 8-second wait afterwards.
    /// </summary>
    private void BeginEscapeLoop(BirdState bird, Vector3 threat, int tick)
    {
        BeginFlight(bird, bird.PerchIndex, tick);
        var away = new Vector3(bird.From.X - threat.X, 0, bird.From.Z - threat.Z);
        // When the threat is within 0.1 units of the start, which happens when threat defaulted to
        // the bird's own position, the perch's Outward direction is used instead.
        away = away.LengthSquared() > 0.01f ? Vector3.Normalize(away) : Outward(bird.DestinationHeading);
        // The away vector rotated a quarter turn in the horizontal plane. ControlA and ControlB
        // use it with opposite signs, so the loop curves sideways.
        var side = new Vector3(-away.Z,0,away.X);
        bird.ControlA = bird.From + away * 8 + side * 2 + Vector3.UnitY*3;
        bird.ControlB = bird.Destination + away * 8 - side * 2 + Vector3.UnitY*3;
        bird.LandTick = tick + 4*_tickRate; bird.LeaveTick = bird.LandTick + 8*_tickRate;
    }
    public void Startle(Vector3 position, float radius, int arena)
    {
        // Uses 3D distance with an inclusive radius. The flag is only read by the next Update.
        foreach (var bird in _birds) if (bird.IsAlive && bird.ArenaIndex==arena && Vector3.DistanceSquared(position,bird.Position)<=radius*radius) bird.Startled=true;
    }
    /// <summary>
    /// Calling this again on a dead bird does nothing. Example: a bird with id 70 returns after 120
    /// + 70 % 61 = 129 seconds.
    /// </summary>
    public void Kill(BirdState bird)
    {
        if (!bird.IsAlive) return;
        bird.IsAlive = false; bird.Vitals = bird.Vitals.ApplyDamage(1f); bird.Activity = BirdActivity.Falling;
        bird.PhaseTick = _context.CurrentTick; bird.From = bird.Position;
        bird.Velocity = bird.Velocity * 0.25f + Vector3.UnitY * 0.5f;
        bird.ReturnTick = bird.PhaseTick + (120 + bird.EntityId % 61) * _tickRate; bird.Revision++;
        // The killed bird is already marked dead, so only its living neighbours within 14 units
        // are startled.
        Startle(bird.Position, 14, bird.ArenaIndex);
    }
    /// <summary>
    /// Ballistic fall from From using the velocity stored at death, with gravity 9.81. Velocity
    /// itself is not advanced during the fall. Once the body settles at ground + 0.035 it becomes
    /// RestingBody and stops moving.
    /// </summary>
    private void UpdateDead(BirdState bird, int tick)
    {
        if (bird.Activity != BirdActivity.Falling) return;
        var t = (tick - bird.PhaseTick) / (float)_tickRate;
        bird.Position = bird.From + bird.Velocity * t - Vector3.UnitY * (0.5f * 9.81f * t * t);
        var ground = Ground(_context, bird.ArenaIndex, bird.Position.X, bird.Position.Z) + 0.035f;
        if (bird.Position.Y > ground) return;
        bird.Position = new(bird.Position.X, ground, bird.Position.Z); bird.Activity = BirdActivity.RestingBody; bird.Velocity = Vector3.Zero;
    }

    /// <summary>
    /// Lists living birds plus corpses for 8 seconds after PhaseTick, which Kill sets to the time
    /// of death. The count pass and the fill pass must use the same condition, or the array size
    /// and the filled entries will differ.
    /// </summary>
    public IReadOnlyList<BirdSnapshot> Capture()
    {
        if (_context.LastCartScene is not null || _birds.Count == 0) return Array.Empty<BirdSnapshot>();
        var count = 0;
        foreach (var bird in _birds) if (bird.IsAlive || _context.CurrentTick - bird.PhaseTick < 8 * _tickRate) count++;
        if (count == 0) return Array.Empty<BirdSnapshot>();
        var snapshots = new BirdSnapshot[count]; var index = 0;
        foreach (var bird in _birds) if (bird.IsAlive || _context.CurrentTick - bird.PhaseTick < 8 * _tickRate)
                snapshots[index++] = new(bird.EntityId,bird.ArenaIndex,bird.TreeIndex,bird.Branch,bird.Palette,
                    bird.Activity,bird.Position,bird.Velocity,bird.Heading,bird.PhaseTick,bird.Revision,bird.Destination,bird.DestinationHeading);
        return snapshots;
    }

    /// <summary>
    /// Height is a 0.07 base, plus noise from a fixed seed, plus the arena's terrain height.
    /// </summary>
    public static float Ground(SimulationContext context, int arena, float x, float z)
    {
        return 0.07f + EnvironmentNoise.SampleHeight(x, z,
            DeterministicRng.HashSeed("ground", 0), 0.055f, 0.425f)
            + TerrainHeight.Sample(context.MultiArena, arena, x, z);
    }
    /// <summary>
    /// Returns an empty list when there is no MultiArena layout. Otherwise it adds one perch per
    /// qualifying tree in each grid arena among indices 0 to 9, and records the tree's index in the
    /// placement list.
    /// </summary>
    public static IReadOnlyList<BirdPerch> PlanPerches(SimulationContext context)
    {
        var plans = new List<BirdPerch>();
        var layout = context.MultiArena; if (layout is null) return plans;
        for (var arena = 0; arena < 10; arena++)
        {
            if (!MultiArenaLayout.IsGridArena(arena)) continue;
            var theme = layout.ArenaThemes[arena];
            var centre = layout.ArenaCenters[arena]; var size = layout.ArenaSizes[arena];
            var profile = ScatterThemeProfiles.Get(theme);
            var placements = EnvironmentScatterPlanner.Plan(centre.X,centre.Z,size,profile);
            // The wildlife pass uses the same tree keep-clear/water planners as the geometry scatter,
            // so birds cannot be seated over displaced/removed trees or pad/water obstacles.
            var clear = ScatterKeepClear.ForArena(arena, centre, size, layout, profile);
            var waterResolved = WaterTerrainPlanner.TryResolveLakeForArena(
                layout, arena, out var water);
            for (var index = 0; index < placements.Count; index++)
            {
                var placement = placements[index];
                var species = BirdHabitat.Species(theme, placement.SpeciesUnit);
                if (placement.Kind != ScatterKind.Tree || !BirdHabitat.SupportsBirds(species)) continue;
                var footprint = EnvironmentScatterPlanner.TreeFootprint(placement.Scale);
                if (ArenaGenerator.IsRockSuppressedByAnyPad(placement.X, placement.Z, footprint,
                        layout.TeleportPads, waterResolved, water.Center.X, water.Center.Z,
                        water.RadiusX, water.RadiusZ)
                    || ArenaGenerator.IsRockNearAnySpawn(placement.X, placement.Z, footprint,
                        context.ArenaLayout.SpawnPoints)
                    || WallCollisionHelper.IsScatterOnAnyWall(context.ArenaLayout.Walls,
                        placement.X, placement.Z, footprint)
                    || ArenaBlueprintCatalog.IsScatterInsideEnclosedRoom(arena, centre.X, centre.Z,
                        placement.X, placement.Z, footprint)
                    || clear.IsSuppressed(placement.Kind, placement.X, placement.Z, footprint))
                    continue;
                var treeScale = BirdHabitat.TreeScale(placement.X, placement.Z, placement.Scale);
                var treeYaw = BirdHabitat.TreeYaw(placement.X, placement.Z);
                var root = new Vector3(placement.X, Ground(context, arena, placement.X, placement.Z), placement.Z);
                // Every perch uses seat 2 of its tree.
                const int seat = 2;
                plans.Add(new(arena, index, seat,
                    BirdHabitat.WorldSeat(species, seat, root, treeScale, treeYaw),
                    BirdHabitat.SeatHeading(species, seat, treeYaw)));
            }
        }
        return plans;
    }
}
public sealed class BirdState : ICombatEntity
{
    public int EntityId { get; }
    /// <summary>
    /// Every bird reports the same team value, -1.
    /// </summary>
    public int TeamId => -1;
    public CombatStatsComponent CombatStats { get; }
    public VitalsComponent Vitals { get; set; } = VitalsComponent.Create(1);
    public int LastDamageSourceId { get; set; }
    public bool IsAlive { get; internal set; } = true;
    public int ArenaIndex { get; }
    public Vector3 Position { get; internal set; }
    public Vector3 Velocity { get; internal set; }
    public BirdActivity Activity { get; internal set; }
    /// <summary>
    /// The Bezier points of the current flight. From is also the start of the fall after death.
    /// </summary>
    internal Vector3 From, Destination, ControlA, ControlB;
    internal float Heading, DestinationHeading;
    /// <summary>
    /// PhaseTick marks the start of the current flight, perch or fall, and LandTick, LeaveTick and
    /// ReturnTick are its deadlines. Revision rises on takeoff, landing and death, but not when a
    /// corpse comes to rest.
    /// </summary>
    internal int PerchIndex, TreeIndex, Branch, PhaseTick, LandTick, LeaveTick, ReturnTick, Revision;
    internal byte Palette;
    internal bool Startled;
    internal BirdState(int id, int arena) { EntityId = id; ArenaIndex = arena; }
}
/// <summary>Per-cluster boulder with its own bounds.</summary>
public readonly record struct BoulderPlacement(Stride.Core.Mathematics.Vector3 Center, Stride.Core.Mathematics.Vector3 Size, int ClusterId, RockCoverClass Class = RockCoverClass.Outcrop);
