using System;
using System.Collections.Generic;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Extensions;
using Stride.Graphics;
using Stride.Graphics.GeometricPrimitives;
using Stride.Rendering;
using Stride.Rendering.Materials;
using Stride.Rendering.Materials.ComputeColors;
using CombatCore.Animation;
using Vector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.Rendering;

using Entity = Stride.Engine.Entity;

/// <summary>
/// Renders the simulation state in 3D space.
/// Uses primitive models (capsules, cubes, planes) for players, towers, agents, arena geometry and attack markers.
/// </summary>
public sealed class SimulationRenderer
{
    /// <summary>
    /// Entities are only added to and removed from this scene; the renderer never changes
    /// simulation state.
    /// </summary>
    private readonly Scene _scene;
    private readonly GraphicsDevice _graphicsDevice;
    private readonly SimulationContext _context;

    // Entity tracking
    private readonly Dictionary<int, Entity> _playerEntities = new();
    private readonly Dictionary<int, Entity> _towerEntities = new();
    private readonly Dictionary<int, Entity> _agentEntities = new();
    private readonly Dictionary<int, Entity> _playerConeIndicators = new();
    private readonly Dictionary<int, Entity> _agentConeIndicators = new();
    private readonly Dictionary<int, Entity> _towerConeIndicators = new();
    /// <summary>
    /// Reused every frame to avoid allocating; cleared at the start of each pass and shared by body
    /// and cone cleanup for the same kind.
    /// </summary>
    private readonly HashSet<int> _presentPlayerIds = new();
    private readonly HashSet<int> _presentTowerIds = new();
    private readonly HashSet<int> _presentAgentIds = new();
    
    // Materials
    private readonly Dictionary<ulong, Material> _materialCache = new();
    
    /// <summary>
    /// Derived from the collider height and radius so the drawn capsule matches the physics shape;
    /// these static fields read the constants declared further down.
    /// </summary>
    private static readonly float PlayerCapsuleLength = PhysicsConstants.GetCapsuleLength(PlayerHeight, PlayerRadius);
    private static readonly float TowerCapsuleLength = PhysicsConstants.GetCapsuleLength(TowerHeight, TowerRadius);
    private static readonly float AgentCapsuleLength = PhysicsConstants.GetCapsuleLength(AgentHeight, AgentRadius);
    /// <summary>
    /// Y centre that puts the bottom of the capsule on the ground plane.
    /// </summary>
    private static readonly float PlayerCenterY = PhysicsConstants.GetCapsuleCenterY(PlayerHeight, PlayerRadius);
    private static readonly float TowerCenterY = PhysicsConstants.GetCapsuleCenterY(TowerHeight, TowerRadius);
    private static readonly float AgentCenterY = PhysicsConstants.GetCapsuleCenterY(AgentHeight, AgentRadius);


    private static readonly Color PlayerColor = new(80, 200, 255);
    private static readonly Color TowerFriendlyColor = new(90, 200, 255);
    private static readonly Color TowerEnemyColor = new(255, 120, 80);
    private static readonly Color AgentEnemyColor = new(255, 70, 70);
    private static readonly Color AgentFriendlyColor = new(90, 255, 120);
    private static readonly Color GroundColor = new(86, 102, 122);
    private static readonly Color WallColor = new(112, 126, 140);
    private static readonly Color CoverColor = new(106, 138, 150);
    private static readonly Color CoverCapColor = new(176, 206, 216);
    
    // Attack cone color palette
    private static readonly Color ConeWindupColor = new(64, 92, 190, 132);
    private static readonly Color ConeStrikeColor = new(255, 132, 48, 224);
    private static readonly Color ConeRecoveryColor = new(96, 176, 222, 138);
    /// <summary>
    /// Turns the capsule axis from Y into the ground plane so the telegraph lies flat before the
    /// yaw is applied.
    /// </summary>
    private static readonly Quaternion FlatCapsuleRotation = Quaternion.RotationX(MathF.PI / 2f);
    
    // Tracking
    private bool _arenaCreated;
    private int _updateCount;
    
    // Player/Tower collider dimensions
    private const float PlayerHeight = 3.0f;
    private const float PlayerRadius = 0.9f;
    private const float TowerHeight = 5.2f;
    private const float TowerRadius = 1.8f;
    private const float AgentHeight = 2.7f;
    private const float AgentRadius = 0.83f;
    /// <summary>
    /// Lifts telegraphs above the ground plane at Y=0.01 so they do not z-fight with the floor.
    /// </summary>
    private const float IndicatorHeight = 0.03f;
    private const float TelegraphThickness = 0.05f;  // Max 5cm thick plane.
    private const float UnitCapsuleLength = 2.0f;
    /// <summary>
    /// Initializes a new instance of the <see cref="SimulationRenderer"/> class.
    /// </summary>
    public SimulationRenderer(Scene scene, GraphicsDevice graphicsDevice, SimulationContext context)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Updates all rendered entities to match simulation state.
    /// </summary>
    public void Update()
    {
        _updateCount++;

        // Runs on the first update and then every 250 updates; the fetched lists are not used
        // afterwards.
        if (_updateCount == 1 || _updateCount % 250 == 0)
        {
            var players = _context.GetAllPlayers();
            var towers = _context.GetAllTowers();
            var agents = _context.GetAllAgents();
        }

        // Create arena geometry once (walls, floor, obstacles).
        if (!_arenaCreated && _context.ArenaLayout != null)
        {
            CreateArena(_context.ArenaLayout);
            _arenaCreated = true;
        }
        var currentTick = _context.CurrentTick;
        _presentPlayerIds.Clear();
        var presentPlayers = _presentPlayerIds;

        // Update player entities and clear members that are no longer present.
        foreach (var player in _context.GetAllPlayers())
        {
            // Unspawned players are left out of the present set, so their body and cone entities
            // are removed this frame.
            if (!player.IsSpawned)
            {
                continue;
            }

            presentPlayers.Add(player.PlayerId);

            // Entities are created lazily on first sight, and the model keeps the colour chosen at
            // creation.
            if (!_playerEntities.TryGetValue(player.PlayerId, out var entity))
            {
                entity = CreateCapsuleEntity($"Player_{player.PlayerId}", PlayerCapsuleLength, PlayerRadius, PlayerColor);
                _playerEntities[player.PlayerId] = entity;
                _scene.Entities.Add(entity);
            }

            // Use simulation position.
            entity.Transform.Position = new Vector3(player.X, PlayerCenterY, player.Y);
            // Use precomputed facing yaw.
            if (!float.IsNaN(player.FacingYaw) && !float.IsInfinity(player.FacingYaw))
            {
                entity.Transform.Rotation = Quaternion.RotationY(player.FacingYaw);
            }
            else
            {
                // Fallback: compute from velocity if facing not set
                // Only update when moving
                var speed = MathF.Sqrt(player.VelocityX * player.VelocityX + player.VelocityY * player.VelocityY);
                // Below this speed the velocity direction is noise, so the last rotation is kept.
                if (speed > 0.1f)
                {
                    // Atan2(x, z) gives yaw about Y measured from +Z, matching
                    // Quaternion.RotationY.
                    var yaw = MathF.Atan2(player.VelocityX, player.VelocityY);
                    entity.Transform.Rotation = Quaternion.RotationY(yaw);
                }
                // If speed <= 0.1f (threshold for player standing still), keep current rotation (don't change)
            }
        }
        
        // Update tower entities and clear members that are no longer present.
        _presentTowerIds.Clear();
        var presentTowers = _presentTowerIds;

        foreach (var tower in _context.GetAllTowers())
        {
            presentTowers.Add(tower.TowerId);

            if (!_towerEntities.TryGetValue(tower.TowerId, out var entity))
            {
                // Team colors in rendering - friendly = blue, enemy = orange/red.
                var towerColor = tower.Config.TeamId == 0 ? TowerFriendlyColor : TowerEnemyColor;
                entity = CreateCapsuleEntity($"Tower_{tower.TowerId}", TowerCapsuleLength, TowerRadius, towerColor);
                _towerEntities[tower.TowerId] = entity;
                _scene.Entities.Add(entity);
            }

            entity.Transform.Position = new Vector3(tower.Position.X, TowerCenterY, tower.Position.Z);
            
            // Use turret direction for rotation.
            var direction = tower.Targeting.TurretDirection;
            // Near-zero directions have no defined heading; the previous rotation stays.
            if (direction.LengthSquared() > 0.001f)
            {
                var yaw = MathF.Atan2(direction.X, direction.Z);
                entity.Transform.Rotation = Quaternion.RotationY(yaw);
            }

            // Small delta indicator facing targeting direction.
            var towerIndicatorPos = new Vector3(tower.Position.X, IndicatorHeight, tower.Position.Z);
            
            // Towers always use the McShankStrike preset regardless of what they fire.
            UpdateAttackConeIndicator(_towerConeIndicators, tower.TowerId, tower.AttackPhase, currentTick, towerIndicatorPos, CombatAnimationPreset.McShankStrike);
        }
        
        // Update agent entities (PvPvE NPCs) and clear members that are no longer present.
        _presentAgentIds.Clear();
        var presentAgents = _presentAgentIds;

        foreach (var agent in _context.GetAllAgents())
        {
            // Dead agents are skipped so their entities are removed in cleanup below.
            if (!agent.IsAlive)
            {
                continue;
            }

            presentAgents.Add(agent.EntityId);

            if (!_agentEntities.TryGetValue(agent.EntityId, out var entity))
            {
                var agentColor = agent.TeamId == 0 ? AgentFriendlyColor : AgentEnemyColor;
                entity = CreateCapsuleEntity($"Agent_{agent.EntityId}", AgentCapsuleLength, AgentRadius, agentColor);
                _agentEntities[agent.EntityId] = entity;
                _scene.Entities.Add(entity);
            }

            entity.Transform.Position = new Vector3(agent.Position.X, AgentCenterY, agent.Position.Z);
            
            // Rotate agent to its facing direction.
            var agentDirection = agent.State.FacingDirection;
            if (agentDirection.LengthSquared() > 0.001f)
            {
                var yaw = MathF.Atan2(agentDirection.X, agentDirection.Z);
                entity.Transform.Rotation = Quaternion.RotationY(yaw);
            }
        }

        // Update attack cone indicators for players.
        foreach (var player in _context.GetAllPlayers())
        {
            if (!player.IsSpawned)
            {
                continue;
            }

            var indicatorPos = new Vector3(player.X, IndicatorHeight, player.Y);
            UpdateAttackConeIndicator(_playerConeIndicators, player.PlayerId, player.AttackPhase, currentTick, indicatorPos, player.AttackPhase.ActiveAttackPreset);
        }
        

        // Update attack cone indicators for agents.
        foreach (var agent in _context.GetAllAgents())
        {
            if (!agent.IsAlive)
            {
                continue;
            }

            var indicatorPos = new Vector3(agent.Position.X, IndicatorHeight, agent.Position.Z);
            // Agents always use the Default preset for telegraph sizing.
            UpdateAttackConeIndicator(_agentConeIndicators, agent.EntityId, agent.AttackPhase, currentTick, indicatorPos, CombatAnimationPreset.Default);
        }

        // Must follow every pass that fills the present sets; otherwise entities seen this frame
        // would be removed.
        RemoveStaleEntities(_playerEntities, presentPlayers);
        RemoveStaleEntities(_towerEntities, presentTowers);
        RemoveStaleEntities(_agentEntities, presentAgents);
        // Cones use the same present sets as bodies, so a cone is removed together with its owner.
        RemoveStaleEntities(_playerConeIndicators, presentPlayers);
        RemoveStaleEntities(_agentConeIndicators, presentAgents);
        RemoveStaleEntities(_towerConeIndicators, presentTowers);
    }

    private static AttackTelegraphStage ResolveTelegraphStage(AttackPhase phase)
    {
        return phase switch
        {
            AttackPhase.Preparing => AttackTelegraphStage.Windup,
            AttackPhase.Strike => AttackTelegraphStage.Strike,
            AttackPhase.Recovery => AttackTelegraphStage.Recovery,
            _ => AttackTelegraphStage.Idle
        };
    }

    /// <summary>
    /// Maps the current phase and its progress onto 0..1 across the whole windup, strike and
    /// recovery cycle. Each stage length is at least 1 tick to avoid division by zero. Example:
    /// 10/5/15 ticks, Strike at 0.4 gives (10+2)/30 = 0.4.
    /// </summary>
    private static float ComputeCycleProgress(AttackStateComponent phase, AttackPhase currentPhase, float stageProgress)
    {
        var windupTicks = Math.Max(1, phase.WindupTicks);
        var strikeTicks = Math.Max(1, phase.StrikeTicks);
        var recoveryTicks = Math.Max(1, phase.RecoveryTicks);
        var totalTicks = windupTicks + strikeTicks + recoveryTicks;
        var elapsedTicks = currentPhase switch
        {
            AttackPhase.Preparing => windupTicks * stageProgress,
            AttackPhase.Strike => windupTicks + (strikeTicks * stageProgress),
            AttackPhase.Recovery => windupTicks + strikeTicks + (recoveryTicks * stageProgress),
            _ => totalTicks
        };

        // Idle phases count as the full cycle, giving 1.
        return Math.Clamp(elapsedTicks / totalTicks, 0f, 1f);
    }

    /// <summary>
    /// Creates a flat capsule entity. Used for attack telegraph volume preview.
    /// Lies flat on the ground so the sweep outline is visible from top-down.
    /// </summary>
    private Entity CreateFlatCapsuleEntity(string name, Color color)
    {
        var primitiveEntity = new Entity(name);
        
        // Capsule with small radius, extend along Z, thin horizontally.
        var primitive = GeometricPrimitive.Capsule.New(
            _graphicsDevice,
            1.0f,   // Length, scaled per telegraph.
            0.5f,   // Radius, scaled per telegraph.
            12,
            1f,
            1f,
            false);

        var material = GetMaterial(color, true);
        var model = new Model();
        model.Meshes.Add(new Mesh
        {
            Draw = primitive.ToMeshDraw(),
            MaterialIndex = 0
        });
        model.Materials.Add(material);

        primitiveEntity.Add(new ModelComponent
        {
            Model = model,
            IsShadowCaster = false
        });

        return primitiveEntity;
    }

    /// <summary>
    /// Builds a thin telegraph scale (max 5cm thick).
    /// X covers the width (radius), Y the half length, Z the thickness.
    /// </summary>
    private static Vector3 BuildTelegraphScale(float width, float length)
    {
        // A zero or negative size would collapse the scale, so it is clamped to 1 cm.
        var safeWidth = MathF.Max(0.01f, width);
        var safeLength = MathF.Max(0.01f, length);

        return new Vector3(
            safeWidth,              // Radius to cover width.
            safeLength / 2.0f,      // Half-capsule length (forward direction).
            TelegraphThickness      // Max 5cm thick plane.
        );
    }

    private void RemoveStaleEntities(Dictionary<int, Entity> entities, HashSet<int> presentIds)
    {
        // Ids are collected first because the dictionary cannot be changed while its keys are
        // being enumerated.
        var stale = new List<int>();
        foreach (var id in entities.Keys)
        {
            if (!presentIds.Contains(id))
            {
                stale.Add(id);
            }
        }

        foreach (var id in stale)
        {
            if (entities.TryGetValue(id, out var entity))
            {
                _scene.Entities.Remove(entity);
                entities.Remove(id);
            }
        }
    }
    
    /// <summary>
    /// Creates arena geometry - floor, walls, and obstacles.
    /// Called once after the world is initialized.
    /// </summary>
    private void CreateArena(Simulation.World.ArenaLayout layout)
    {
        SimLogger.Info($"Creating arena: {layout.WallCount} walls, bounds +/-{layout.MovementBounds.X:F0}");
        
        // Create square ground plane over the larger bound, lying flat just above Y=0.
        var groundSize = Math.Max(layout.MovementBounds.X, layout.MovementBounds.Y) * 2f;
        var groundEntity = new Entity("Ground");
        var groundPrimitive = GeometricPrimitive.Plane.New(_graphicsDevice, groundSize, groundSize, 1, 1, 1f, 1f, false, false, NormalDirection.UpZ);
        var groundMaterial = GetMaterial(GroundColor, false);
        var groundModel = new Model();
        groundModel.Meshes.Add(new Mesh
        {
            Draw = groundPrimitive.ToMeshDraw(),
            MaterialIndex = 0
        });
        groundModel.Materials.Add(groundMaterial);
        groundEntity.Add(new ModelComponent { Model = groundModel });
        // Set just above Y=0; the -90° X rotation turns the UpZ plane to face +Y.
        groundEntity.Transform.Position = new Vector3(0f, 0.01f, 0f);
        groundEntity.Transform.Rotation = Quaternion.RotationX(MathUtil.DegreesToRadians(-90f));
        _scene.Entities.Add(groundEntity);
        
        // Create walls.
        foreach (var wall in layout.Walls)
        {
            var wallEntity = new Entity($"Wall_{wall.Center.X:F0}_{wall.Center.Z:F0}");
            // Each wall gets its own cube mesh sized from the layout; the material is shared
            // through the cache.
            var wallPrimitive = GeometricPrimitive.Cube.New(_graphicsDevice, wall.Size, 1f, 1f, false);
            var wallMaterial = GetMaterial(WallColor, false);
            var wallModel = new Model();
            wallModel.Meshes.Add(new Mesh
            {
                Draw = wallPrimitive.ToMeshDraw(),
                MaterialIndex = 0
            });
            wallModel.Materials.Add(wallMaterial);
            wallEntity.Add(new ModelComponent { Model = wallModel });
            wallEntity.Transform.Position = wall.Center;
            _scene.Entities.Add(wallEntity);
        }

        // Create arena cover pieces so lateral movement around blockers is readable.
        foreach (var prop in layout.CoverProps)
        {
            var coverEntity = new Entity($"Cover_{prop.Center.X:F0}_{prop.Center.Z:F0}");
            var coverPrimitive = GeometricPrimitive.Cube.New(_graphicsDevice, prop.Size, 1f, 1f, false);
            var coverMaterial = GetMaterial(CoverColor, false);
            var coverModel = new Model();
            coverModel.Meshes.Add(new Mesh
            {
                Draw = coverPrimitive.ToMeshDraw(),
                MaterialIndex = 0
            });
            coverModel.Materials.Add(coverMaterial);
            coverEntity.Add(new ModelComponent { Model = coverModel });
            coverEntity.Transform.Position = prop.Center;
            _scene.Entities.Add(coverEntity);

            // A 0.12-unit-thick slab, placed on the top face of the cover plus 1 cm to avoid
            // z-fighting.
            var capSize = new Vector3(prop.Size.X, 0.12f, prop.Size.Z);
            var capPrimitive = GeometricPrimitive.Cube.New(_graphicsDevice, capSize, 1f, 1f, false);
            var capMaterial = GetMaterial(CoverCapColor, false);
            var capModel = new Model();
            capModel.Meshes.Add(new Mesh
            {
                Draw = capPrimitive.ToMeshDraw(),
                MaterialIndex = 0
            });
            capModel.Materials.Add(capMaterial);
            var capEntity = new Entity($"CoverCap_{prop.Center.X:F0}_{prop.Center.Z:F0}");
            capEntity.Add(new ModelComponent { Model = capModel });
            capEntity.Transform.Position = new Vector3(prop.Center.X, prop.Center.Y + (prop.Size.Y * 0.5f) + 0.01f, prop.Center.Z);
            _scene.Entities.Add(capEntity);
        }
        
        SimLogger.Info($"Arena created with {_scene.Entities.Count} entities");
    }
    
    /// <summary>
    /// Creates an entity with a capsule model.
    /// </summary>
    private Entity CreateCapsuleEntity(string name, float length, float radius, Color color)
    {
        var entity = new Entity(name);
        
        var primitive = GeometricPrimitive.Capsule.New(_graphicsDevice, length, radius, 16, 1f, 1f, false);
        var material = GetMaterial(color, false);
        
        var model = new Model();
        model.Meshes.Add(new Mesh
        {
            Draw = primitive.ToMeshDraw(),
            MaterialIndex = 0
        });
        model.Materials.Add(material);
        
        entity.Add(new ModelComponent { Model = model });
        
        return entity;
    }
    
    /// <summary>
    /// Gets or creates a visible debug material.
    /// Uses feature-based Stride material setup with emissive so objects
    /// stay readable even without scene lights.
    /// </summary>
    private Material GetMaterial(Color color, bool transparent)
    {
        var color4 = color.ToColor4();
        // Example: opaque and transparent versions of one colour differ only in the lowest bit.
        var cacheKey = ((ulong)(uint)color.ToRgba() << 1) | (transparent ? 1UL : 0UL);

        if (_materialCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        
        // Diffuse and emissive use alpha 1; translucency comes only from the blend feature below.
        var opaqueBase = new Color4(color4.R, color4.G, color4.B, 1.0f);

        var materialAttributes = new MaterialAttributes
        {
            Diffuse = new MaterialDiffuseMapFeature(new ComputeColor(opaqueBase)),
            DiffuseModel = new MaterialDiffuseLambertModelFeature(),
            Emissive = new MaterialEmissiveMapFeature
            {
                EmissiveMap = new ComputeColor(opaqueBase)
                {
                    PremultiplyAlpha = false,
                },
                Intensity = new ComputeFloat(1.0f),
            },
        };

        // Transparent variants add a blend pass for attack cone indicators.
        if (transparent && color4.A < 1f)
        {
            materialAttributes.Transparency = new MaterialTransparencyBlendFeature
            {
                Alpha = new ComputeFloat(color4.A),
                Tint = new ComputeColor(color4),
            };
        }

        var descriptor = new MaterialDescriptor { Attributes = materialAttributes };
        var material = Material.New(_graphicsDevice, descriptor);

        // Mark blend pass if transparent.
        if (transparent && color4.A < 1f && material.Passes.Count > 0)
        {
            material.Passes[0].HasTransparency = true;
        }

        _materialCache[cacheKey] = material;
        return material;
    }

    /// <summary>
    /// Updates an attack cone indicator entity's position, rotation, scale and color based on attack phase.
    /// Uses a flat capsule for the telegraph preview.
    /// Windup: deep blue. Strike: orange. Recovery: light blue.
    /// </summary>
    private void UpdateAttackConeIndicator(Dictionary<int, Entity> coneIndicators, int entityId, AttackStateComponent phase, int currentTick, Vector3 indicatorPos, CombatAnimationPreset attackPreset)
    {
        var telegraphStage = ResolveTelegraphStage(phase.CurrentPhase);
        // Idle entities stay in the scene but are disabled, so they can be reused without
        // recreating them.
        var isVisible = telegraphStage != AttackTelegraphStage.Idle;
        var stageProgress = phase.GetPhaseProgress(currentTick);
        var cycleProgress = ComputeCycleProgress(phase, phase.CurrentPhase, stageProgress);
        
        // Create or get indicator entity.
        if (!coneIndicators.TryGetValue(entityId, out var indicatorEntity))
        {
            // Create indicator entity with placeholder material - will be updated per phase.
            indicatorEntity = CreateFlatCapsuleEntity($"AttackTelegraph_{entityId}", ConeWindupColor);
            coneIndicators[entityId] = indicatorEntity;
            _scene.Entities.Add(indicatorEntity);
        }
        
        // Update visibility based on attack phase.
        indicatorEntity.Enabled = isVisible;
        
        if (isVisible)
        {
            indicatorEntity.Transform.Position = indicatorPos;
            
            var finalTelegraphDirection = phase.AttackDirection;
            
            // Set rotation for any preset that provides a non-zero indicator direction.
            if (finalTelegraphDirection.LengthSquared() > 0.001f)
            {
                var direction = Vector3.Normalize(new Vector3(finalTelegraphDirection.X, 0f, finalTelegraphDirection.Z));
                // The yaw is taken from the negated direction so the flat capsule extends toward
                // the attack.
                var yaw = MathF.Atan2(-direction.X, -direction.Z);  // Reverse direction so capsule extends forward.
                // The order matters: lie flat first, then yaw about world Y.
                indicatorEntity.Transform.Rotation = FlatCapsuleRotation * Quaternion.RotationY(yaw);  // Lie flat then rotate.
            }

            // The preset's animation clip scales a 2-unit long, 0.5-unit wide telegraph for the
            // current stage.
            var frame = CombatAnimationRegistry.Resolve(attackPreset)
                .Evaluate(telegraphStage, stageProgress, cycleProgress, stageProgress);
            var telegraphLength = 2.0f * frame.LengthScale;
            var telegraphWidth = 0.5f * frame.WidthScale;
            indicatorEntity.Transform.Scale = BuildTelegraphScale(telegraphWidth, telegraphLength);
            
            // Update material color based on attack phase.
            var color = telegraphStage switch
            {
                AttackTelegraphStage.Windup => ConeWindupColor,    // Deep blue translucent.
                AttackTelegraphStage.Strike => ConeStrikeColor,       // Orange translucent.
                AttackTelegraphStage.Recovery => ConeRecoveryColor, // Light blue translucent.
                _ => ConeWindupColor,
            };
            
            // Create or update material with phase color.
            var telegraphMaterial = GetMaterial(color, true);
            
            // Replaces slot 0 of this entity's model; the cached material is shared by all
            // telegraphs of the same colour.
            if (indicatorEntity.Get<ModelComponent>() is ModelComponent modelComponent &&
                modelComponent.Model?.Materials.Count > 0)
            {
                modelComponent.Model.Materials[0] = telegraphMaterial;
            }
        }
    }
}
