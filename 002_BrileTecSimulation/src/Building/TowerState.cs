/*
 * Holds the mutable simulation state of one placed tower or wall piece, including its position,
 * combat components, vitals and construction timing. The constructor builds a spawned defensive
 * tower with default config and targeting, an attack cycle derived from the config cooldown, and
 * 500 max health. BeginConstruction records start and end ticks and lowers health.
 * IsUnderConstruction and GetBuildProgress read the same three tick fields, so they agree on when
 * building ends.
 */
using System.Numerics;
using GameAgent.Abstractions;
using BrileTec.Simulation.Core;
using CombatCore.Status;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using CombatCore.Animation;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Building;

public class TowerState : IStatusEffectEntity, IPositionedEntity, ICombatEntity
{
	/// <summary>
	/// This is the fraction of max health a piece keeps when construction begins. For example, 500
	/// max health gives 75 starting health.
	/// </summary>
	const float ConstructionStartingHealthRatio = 0.15f;

	public int TowerId { get; }
	public int EntityId => TowerId;
	public int OwnerPlayerId { get; set; }
	public long StructureId { get; set; }
	public string? OwnerSettlerKey { get; set; }
	public int SettlementId { get; set; }
	public bool GateOpen { get; set; }
	public bool MaterialsWaived { get; set; }
	public int Rotation { get; set; }
	public int BuildTemplateId { get; set; } = 3001;
	public BuildPieceKind BuildPieceKind { get; set; } = BuildPieceKind.DefensiveTower;
	public int BuildStartedTick { get; set; } = -1;
	public int BuildCompleteTick { get; set; } = -1;
	public int BuildDurationTicks { get; set; }
	public Vector3 Position { get; set; }
	public TowerComponent Config { get; set; }
	public TowerTargetingComponent Targeting { get; set; }
	public AttackStateComponent AttackPhase { get; set; }
	public VitalsComponent Vitals { get; set; }
	public CombatStatsComponent CombatStats => CombatStatsComponent.Neutral;
	public StatusTierSlots StatusTiers { get; set; }
	public StatusEffectComponent StatusEffects { get; set; } = StatusEffectComponent.Create();

	/// <summary>
	/// Position is a Vector3 property, so it cannot be changed one component at a time. Each setter
	/// builds a new vector and keeps the other two components as they were.
	/// </summary>
	float IPositionedEntity.X { get => Position.X; set => Position = new Vector3(value, Position.Y, Position.Z); }
	float IPositionedEntity.WorldZ { get => Position.Z; set => Position = new Vector3(Position.X, Position.Y, value); }
	public float Radius { get; set; } = 1.8f;
	public float BroadphaseRadius { get; set; } = 1.8f;
	public bool IsSpawned { get; set; }
	public int GridX { get; set; }
	public int GridZ { get; set; }
	public int LastDamageSourceId { get; set; }

	/// <summary>
	/// A tower counts as alive only while its vitals are not dead and it is still spawned.
	/// </summary>
	public bool IsAlive => !Vitals.IsDead && IsSpawned;
	public int TeamId => Config.TeamId;
	public bool IsDefensiveTower => BuildPieceKind == BuildPieceKind.DefensiveTower;
	public List<(int Cx, int Cz)> BlockedCells { get; } = new();
	public int LastDamageTick { get; set; } = -1;
	public int LastAttackCommitTick { get; set; } = -1;
	public int ArenaIndex { get; set; }

	public TowerState(int towerId, int ownerPlayerId, Vector3 position)
	{
		TowerId = towerId;
		OwnerPlayerId = ownerPlayerId;
		Position = position;
		Config = TowerComponent.Default;
		Targeting = TowerTargetingComponent.Default;
		// The cooldown is raised to at least 3 ticks before CombatTempoTuning scales it. The two
		// fractions are passed as they stand to CreateFromCycleTicks.
		AttackPhase = AttackStateComponent.CreateFromCycleTicks(
			CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, Config.AttackCooldownTicks)), 0.22f, 0.12f);
		Vitals = VitalsComponent.Create(500f);
		IsSpawned = true;
	}

	public bool IsUnderConstruction(int currentTick)
	{
		// With start 100 and duration 50, the complete tick is 150. Tick 149 returns true and tick
		// 150 returns false. A duration of zero never counts as under construction.
		return BuildDurationTicks > 0
			&& BuildCompleteTick > BuildStartedTick
			&& currentTick < BuildCompleteTick;
	}

	public float GetBuildProgress(int currentTick)
	{
		// A piece with no duration, or whose complete tick is not after its start tick, is treated
		// as fully built.
		if (BuildDurationTicks <= 0 || BuildCompleteTick <= BuildStartedTick)
			return 1f;
		// Elapsed time is clamped to the duration first. With start 100 and duration 50, tick 125
		// gives 25/50 = 0.5, tick 90 gives 0, and tick 200 gives 1.
		int elapsed = Math.Clamp(currentTick - BuildStartedTick, 0, BuildDurationTicks);
		return Math.Clamp((float)elapsed / BuildDurationTicks, 0f, 1f);
	}

	public void BeginConstruction(int currentTick, int durationTicks)
	{
		BuildStartedTick = currentTick;
		BuildDurationTicks = Math.Max(0, durationTicks);
		// With zero duration the complete tick equals the start tick, so IsUnderConstruction
		// reports false at once and the health reset below is skipped.
		BuildCompleteTick = BuildDurationTicks > 0 ? currentTick + BuildDurationTicks : currentTick;
		if (BuildDurationTicks <= 0)
			return;

		// Current health is replaced whatever damage the piece had taken, while max health stays
		// the same. The value is kept at 1 or more so that a piece with very small max health does
		// not start at 0.
		float startingHealth = MathF.Max(1f, Vitals.MaxHealth * ConstructionStartingHealthRatio);
		Vitals = new VitalsComponent(Vitals.MaxHealth, Math.Clamp(startingHealth, 1f, Vitals.MaxHealth));
	}
}
