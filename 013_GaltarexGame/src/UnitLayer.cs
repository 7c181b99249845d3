using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using Galtarex.Match;
using GameObject = GolgedarEngine.GameObject;

namespace Galtarex.Game;

/// <summary>
/// Draws every living snapshot entity: a posed figure when a rig is loaded, otherwise a flat
/// disc, coloured by team with a size fixed per kind of unit.
/// </summary>
public sealed class UnitLayer : GameObject
{
    private static readonly SFML.Graphics.Color ChallengerColor = new(96, 186, 255);
    private static readonly SFML.Graphics.Color MasterColor     = new(232, 104, 96);
    private static readonly SFML.Graphics.Color BossColor      = new(255, 176, 64);
    private static readonly SFML.Graphics.Color PossessedColor = new(255, 240, 140);
    private static readonly SFML.Graphics.Color HealthBackColor = new(18, 20, 26, 200);
    private static readonly SFML.Graphics.Color HealthColor    = new(120, 220, 130);
    private static readonly SFML.Graphics.Color TelegraphColor = new(255, 236, 150, 130);
    private readonly IMatchView _view;

    private readonly SFML.Graphics.CircleShape _body = new(1f) { Origin = new SFML.System.Vector2f(1f, 1f) };
    private readonly SFML.Graphics.RectangleShape _healthBack = new(new SFML.System.Vector2f(1f, 1f));
    private readonly SFML.Graphics.RectangleShape _healthFill = new(new SFML.System.Vector2f(1f, 1f));
    private readonly SFML.Graphics.RectangleShape _telegraph = new(new SFML.System.Vector2f(1f, 1f));
    private readonly SFML.Graphics.CircleShape _crown = new(1f) { Origin = new SFML.System.Vector2f(1f, 1f) };

    /// <summary>
    /// An authored humanoid the CrossBone editor owns. Loaded once; null when no project is
    /// present, in which case the flat placeholder above draws instead, so a checkout without
    /// art content still runs. Poses are produced per entity from the snapshot.
    /// </summary>
    private readonly Animation.CrossBoneRigAdapter? _rig;

    /// <summary>
    /// Batches every posed unit's bone segments into one buffer per frame rather than
    /// building SFML shapes per bone, which does not survive the swarm's headcount.
    /// </summary>
    private readonly GolgedarEngine.CrossBoneSpriteRig _rigBatch = new(WorldView.PixelsPerMetre);

    /// <summary>
    /// Bone stroke width as a fraction of the unit's body radius. Fixed, so an authored limb
    /// keeps its proportions rather than inflating with the pixel radius.
    /// </summary>
    private const float BoneThicknessOfRadius = 0.28f;

    /// <summary>
    /// How many body diameters the rig's full span covers on screen.
    /// </summary>
    private const float RigSpanOfDiameter = 2f;

    /// <summary>
    /// Draw order, reused across frames: building into a held list keeps its backing store, so a
    /// swarm frame does not reallocate it.
    /// </summary>
    private readonly System.Collections.Generic.List<(float Z, int Index, bool IsPlayer)> _order = new();
    private readonly System.Collections.Generic.HashSet<int> _seen = new();
    private readonly System.Collections.Generic.List<int> _departed = new();

    public UnitLayer(IMatchView view)
    {
        _view = view;
        // Units draw at depth 0, traps at 500; the engine's depth ordering decides which layer
        // covers the other.
        Depth = 0; // presentation layer: world primitives
        _rig = Animation.CrossBoneRigAdapter.TryLoad(
            System.IO.Path.Combine(AppContext.BaseDirectory, "content", "rigs", "humanoid.json"));
    }

    public override void Draw()
    {
        WorldStateSnapshot? frozenSnapshot = _view.Snapshot;
        if (frozenSnapshot is null)
        {
            return;
        }

        ArenaGeometry arena = _view.Arena;
        int possessed = _view.PossessedEntityId;
        int liveBossCreatureId = _view.LiveBossCreatureId;
        float deltaSeconds = Engine.DeltaTime;

        // Agents and players are flattened into one list and sorted by depth, so nearer units
        // overdraw farther ones.
        _order.Clear();
        for (int i = 0; i < frozenSnapshot.Agents.Count; i++)
        {
            AIAgentSnapshot a = frozenSnapshot.Agents[i];
            // The 6 m margin keeps units just outside the arena edge drawn rather than popping out
            // at the boundary.
            if (a.IsAlive && arena.Contains(a.X, a.Z, 6f))
            {
                _order.Add((a.Z, i, false));
            }
        }
        for (int i = 0; i < frozenSnapshot.Players.Count; i++)
        {
            PlayerSnapshot p = frozenSnapshot.Players[i];
            if (p.IsAlive && arena.Contains(p.X, p.Y, 6f))
            {
                // Players carry their ground position in X and Y, where agents use X and Z.
                _order.Add((p.Y, i, true));
            }
        }

        // Sorting by ascending Z draws units lower on screen last, so they cover those behind
        // them.
        _order.Sort((a, b) => a.Z.CompareTo(b.Z));

        // Every posed unit's bones are pushed into one batch as they are drawn, then rendered in a
        // single call below; placeholder discs and per-unit indicators draw inline.
        _rigBatch.Begin(WorldView.ArenaRect(arena));
        _seen.Clear();

        foreach ((float _, int index, bool isPlayer) in _order)
        {
            if (isPlayer)
            {
                PlayerSnapshot p = frozenSnapshot.Players[index];
                // Player ids are negated so they share the rig's actor-id space with agent entity
                // ids without colliding; this holds only while both are positive.
                _seen.Add(-p.PlayerId);
                Animation.ClipChoice playerClip = Animation.UnitClipSelector.SelectForPlayer(
                    p.VelocityX, p.VelocityY,
                    p.CurrentAttackPhase, p.ActiveAttackPreset,
                    p.AttackWindupTicks, p.AttackStrikeTicks, p.AttackRecoveryTicks,
                    MatchSimulation.DefaultTickRate);
                (float playerFacingX, float playerFacingZ) = p.CurrentAttackPhase != AttackPhase.Steady
                    ? (p.AttackDirX, p.AttackDirY)
                    : (p.VelocityX, p.VelocityY);
                DrawUnit(p.X, p.Y, 0.8f, ChallengerColor,
                    p.Health, p.MaxHealth, -p.PlayerId, playerClip, deltaSeconds, posed: true, playerFacingX, playerFacingZ);
                if (p.CurrentAttackPhase != AttackPhase.Steady)
                {
                    DrawTelegraph(p.X, p.Y, p.AttackDirX, p.AttackDirY, p.AttackPhaseStartTick,
                        p.AttackWindupTicks, p.AttackStrikeTicks, p.AttackRecoveryTicks,
                        frozenSnapshot.Tick);
                }
                continue;
            }

            AIAgentSnapshot m = frozenSnapshot.Agents[index];
            _seen.Add(m.EntityId);
            // A boss is recognised only while a live boss id is set, since 0 means none and would
            // otherwise match any template id of 0.
            SFML.Graphics.Color color = m.TeamId == SimMatchWorld.ChallengerTeam
                ? ChallengerColor
                : liveBossCreatureId != 0 && m.CreatureTemplateId == liveBossCreatureId
                    ? BossColor
                    : MasterColor;
            float radius = m.TeamId == SimMatchWorld.ChallengerTeam ? 0.75f : 0.6f;
            Animation.ClipChoice monsterClip = Animation.UnitClipSelector.Select(
                m.CurrentState, m.CurrentAttackPhase, m.ActiveAttackPreset,
                m.AttackWindupTicks, m.AttackStrikeTicks, m.AttackRecoveryTicks,
                MatchSimulation.DefaultTickRate);
            DrawUnit(m.X, m.Z, radius, color, m.Health, m.MaxHealth, m.EntityId, monsterClip, deltaSeconds, posed: true,
                facingX: m.FacingDirection.X, facingZ: m.FacingDirection.Z);

            if (m.CurrentAttackPhase != AttackPhase.Steady)
            {
                DrawTelegraph(m.X, m.Z, m.AttackDirX, m.AttackDirZ, m.AttackPhaseStartTick,
                    m.AttackWindupTicks, m.AttackStrikeTicks, m.AttackRecoveryTicks, frozenSnapshot.Tick);
            }

            if (m.EntityId == possessed)
            {
                DrawCrown(m.X, m.Z, radius);
            }

            // Only hunting agents on team 1 show the facing line.
            if (m.CurrentState == AIState.Chase && m.TeamId == SimMatchWorld.MasterTeam)
            {
                DrawFacing(m.X, m.Z, m.FacingDirection.X, m.FacingDirection.Z, radius);
            }
        }

        _rigBatch.Draw(Engine.Target);
        // This runs after drawing so _seen holds every actor id drawn this frame.
        ForgetDepartedActors();
    }

    /// <summary>
    /// Forgets poses for actors that are no longer present.
    ///
    /// The rig's controller cache is keyed by actor id and would otherwise retain one entry for
    /// every id ever seen. The check runs only when the tracked count differs from the number of
    /// actors drawn this frame.
    ///
    /// A reclaimed actor is rebuilt from rest the next time it is posed.
    /// </summary>
    private void ForgetDepartedActors()
    {
        // Equal counts are taken as proof that nothing departed, skipping the scan in the usual
        // frame; this holds because every tracked id was posed and added to _seen.
        if (_rig is null || _rig.TrackedActorCount == _seen.Count)
        {
            return;
        }

        _departed.Clear();
        foreach (int id in _rig.TrackedActorIds)
        {
            if (!_seen.Contains(id))
            {
                _departed.Add(id);
            }
        }

        for (int i = 0; i < _departed.Count; i++)
        {
            _rig.Forget(_departed[i]);
        }
    }

    private void DrawUnit(
        float worldX,
        float worldZ,
        float radiusMetres,
        SFML.Graphics.Color color,
        float health,
        float maxHealth,
        int actorId,
        Animation.ClipChoice clip,
        float deltaSeconds,
        bool posed,
        float facingX = 0f,
        float facingZ = 0f)
    {
        SFML.System.Vector2f position = WorldView.ToScreen(worldX, worldZ);
        float radius = WorldView.ToPixels(radiusMetres);

        // The flat disc draws when the unit is not posed or the rig could not draw it.
        if (!posed || !TryDrawRig(actorId, position, radius, color, clip, deltaSeconds, facingX, facingZ))
        {
            _body.Radius = radius;
            _body.Origin = new SFML.System.Vector2f(radius, radius);
            _body.Position = position;
            _body.FillColor = color;
            _body.OutlineThickness = 1.5f;
            _body.OutlineColor = new SFML.Graphics.Color(12, 14, 18, 220);

            Engine.Target.Draw(_body);
        }

        // Health: every unit with a health pool shows its bar above the body.
        if (maxHealth <= 0f)
        {
            return;
        }

        float barWidth = radius * 2.4f;
        float fraction = System.Math.Clamp(health / maxHealth, 0f, 1f);

        SFML.System.Vector2f barOrigin = new(position.X - barWidth * 0.5f, position.Y - radius - 8f);

        _healthBack.Size = new SFML.System.Vector2f(barWidth, 4f);
        _healthBack.Position = barOrigin;
        _healthBack.FillColor = HealthBackColor;
        Engine.Target.Draw(_healthBack);

        _healthFill.Size = new SFML.System.Vector2f(barWidth * fraction, 4f);
        _healthFill.Position = barOrigin;

        _healthFill.FillColor = HealthColor;
        Engine.Target.Draw(_healthFill);
    }

    /// <summary>
    /// Pushes the unit's posed bone segments into the batch and reports success.
    ///
    /// Declines (returning false) when the rig could not be loaded or no clip could be posed,
    /// so the caller falls back to the flat placeholder disc. A unit outside the visible area
    /// counts as handled without drawing anything.
    /// </summary>
    private bool TryDrawRig(
        int actorId,
        SFML.System.Vector2f screen,
        float radius,
        SFML.Graphics.Color color,
        Animation.ClipChoice clip,
        float deltaSeconds,
        float facingX,
        float facingZ)
    {
        if (_rig is null)
        {
            return false;
        }

        // Culling happens before posing, so off-screen actors do not advance their animation that
        // frame and resume from where they stopped.
        if (!_rigBatch.IsActorVisible(screen, radius * 2.5f))
        {
            return true; // Off-screen: nothing to draw, and no primitive fallback either.
        }

        // The fallback clip is tried when the preferred name is not in the project.
        IReadOnlyList<CrossBone.Core.Animation.BonePoseSnapshot>? pose =
               _rig.TryPose(actorId, clip.Preferred, clip.DurationSeconds, deltaSeconds)
            ?? _rig.TryPose(actorId, clip.Fallback, clip.DurationSeconds, deltaSeconds);
        if (pose is null)
        {
            return false;
        }

        // Scale the rig's span onto this unit's on-screen size.
        float pixelsPerMetre = radius * 2f * RigSpanOfDiameter / _rig.SpanMetres;

        _rigBatch.PixelsPerMetre = pixelsPerMetre;
        // Zero facing maps to 0 degrees, since Atan2 of two zeros would give an arbitrary
        // direction.
        float facingDegrees = facingX == 0f && facingZ == 0f
            ? 0f
            : MathF.Atan2(facingZ, facingX) * 180f / MathF.PI;
        // The 1 px floor keeps bones of small units visible.
        float thickness = MathF.Max(radius * BoneThicknessOfRadius, 1f);

        IReadOnlyList<int> parents = _rig.ParentIndices;
        // Bounding by both counts guards against a pose and parent table of different lengths.
        for (int b = 0; b < pose.Count && b < parents.Count; b++)
        {
            int parent = parents[b];
            var boneWorld = pose[b].WorldPosition;
            // Roots (parent -1) draw no segment of their own; only bones with a parent draw a line
            // to it.
            if (parent >= 0 && parent < pose.Count)
            {
                var parentWorld = pose[parent].WorldPosition;
                _rigBatch.AddBoneSegment(screen, parentWorld.X, parentWorld.Y, boneWorld.X, boneWorld.Y,
                    thickness, color, facingDegrees);
            }
        }

        return true;
    }

    private void DrawTelegraph(
        float worldX,
        float worldZ,
        float dirX,
        float dirZ,
        int phaseStartTick,
        int windupTicks,
        int strikeTicks,
        int recoveryTicks,
        int tick)
    {
        // A phase start later than the current tick reads as zero progress, not negative.
        int elapsedTicks = System.Math.Max(0, tick - phaseStartTick);
        // The floor of 1 keeps an all-zero attack from dividing by zero.
        int totalPhaseTicks = System.Math.Max(1, windupTicks + strikeTicks + recoveryTicks);
        float progress = System.Math.Clamp(elapsedTicks / (float)totalPhaseTicks, 0f, 1f);
        // The marker grows from 1.2 m to 2.1 m over the whole attack, windup through recovery.
        float stretch = 1.2f + (progress * 0.9f);
        float thickness = 4f;

        SFML.System.Vector2f position = WorldView.ToScreen(worldX, worldZ);
        _telegraph.Size = new SFML.System.Vector2f(WorldView.ToPixels(stretch), thickness);
        _telegraph.Origin = new SFML.System.Vector2f(0f, thickness * 0.5f);
        _telegraph.Position = position;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = TelegraphColor;
        Engine.Target.Draw(_telegraph);
    }

    private void DrawFacing(float worldX, float worldZ, float dirX, float dirZ, float radiusMetres)
    {
        if (dirX == 0f && dirZ == 0f)
        {
            return;
        }

        SFML.System.Vector2f position = WorldView.ToScreen(worldX, worldZ);
        _telegraph.Size = new SFML.System.Vector2f(WorldView.ToPixels(radiusMetres * 1.6f), 1.5f);
        _telegraph.Origin = new SFML.System.Vector2f(0f, 0.75f);
        _telegraph.Position = position;
        _telegraph.Rotation = MathF.Atan2(dirZ, dirX) * 180f / MathF.PI;
        _telegraph.FillColor = new SFML.Graphics.Color(255, 255, 255, 70);
        Engine.Target.Draw(_telegraph);
    }

    private void DrawCrown(float worldX, float worldZ, float radiusMetres)
    {
        SFML.System.Vector2f position = WorldView.ToScreen(worldX, worldZ);
        float radius = WorldView.ToPixels(radiusMetres) * 0.45f;

        _crown.Radius = radius;
        _crown.Origin = new SFML.System.Vector2f(radius, radius);
        // Three points turn the circle shape into a triangle marker.
        _crown.SetPointCount(3);
        _crown.Position = new SFML.System.Vector2f(
            position.X,
            position.Y - WorldView.ToPixels(radiusMetres) - 16f);
        _crown.FillColor = PossessedColor;
        Engine.Target.Draw(_crown);
    }
}
