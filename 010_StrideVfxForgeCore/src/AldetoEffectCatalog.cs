/*
 * Builds the catalog of effect specs and defines the wall-torch and brazier fire fixtures.
 * CreateEffects returns 23 entries in a fixed order. Most entries pass through
 * SkillVisualAuthoring.Orchestrate with a family tag; five are added exactly as their builders
 * return them. Each fixture fills a VfxEffectSpec, adds the same four parameters in the same
 * order, then appends particle layers one by one. A layer is built from an emitter preset adjusted
 * with a `with` expression, then wrapped by ParticleLayer and adjusted again to set its beat,
 * theme slot, minimum level and parameter controls.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{

	/// <summary>
	/// Public size limits for the skill effects, kept beside the builders that use them.
	/// NovaMaxRadius and EarthRuptureMaxRadius share the same value of 9.
	/// </summary>
	public const float NovaMaxRadius = 9f;

	public const float EarthRuptureMaxRadius = 9f;

	public const float BeamMaxLength = 24f;

	public const float StormLinkMaxLength = 30f;

	public const float StormLinkMaxRadius = 3f;

	/// <summary>
	/// Besides its own meaning, FixtureOptimization passes this value as its fifth argument, so
	/// changing it also changes both fire fixtures.
	/// </summary>
	public const float BlinkMaxLength = 12f;

	public const float WarcryMaxRadius = 16f;

	/// <summary>
	/// Every call builds a new list and new specs, so callers can change the returned specs without
	/// affecting later calls. The list order is the catalog order. Each fire entry is tagged Fire
	/// when orchestrated, including BurningStatus and SkillInferno.
	/// </summary>
	public static IReadOnlyList<VfxEffectSpec> CreateEffects()
	{
		return




		[
			SkillVisualAuthoring.Orchestrate(TorchWall(), SkillVisualFamily.Fire),
			SkillVisualAuthoring.Orchestrate(Brazier(), SkillVisualFamily.Fire),
			SkillVisualAuthoring.Orchestrate(Campfire(), SkillVisualFamily.Fire),
			SkillVisualAuthoring.Orchestrate(BurningStatus(), SkillVisualFamily.Fire),
			WaterExtinguish(),
			CombatHit(),
			SkillVisualAuthoring.Orchestrate(GroundSlam(), SkillVisualFamily.Earth),
			SkillVisualAuthoring.Orchestrate(EarthRupture(), SkillVisualFamily.Earth),
			SkillVisualAuthoring.Orchestrate(GraveBurst(), SkillVisualFamily.Earth),
			SkillVisualAuthoring.Orchestrate(SkillNova(), SkillVisualFamily.Nova),
			SkillVisualAuthoring.Orchestrate(SkillNovaCharge(), SkillVisualFamily.Nova),
			SkillVisualAuthoring.Orchestrate(SkillBlast(), SkillVisualFamily.Nova),
			SkillVisualAuthoring.Orchestrate(SkillInferno(), SkillVisualFamily.Fire),
			SkillVisualAuthoring.Orchestrate(BeamSkill("aldeto.skill.beam", false), SkillVisualFamily.Beam),
			SkillVisualAuthoring.Orchestrate(BeamSkill("aldeto.skill.arcbeam", true), SkillVisualFamily.Beam),
			SkillVisualAuthoring.Orchestrate(SkillStormLink(), SkillVisualFamily.Beam),
			SkillStormLinkMark(),
			SkillVisualAuthoring.Orchestrate(SkillTalonDive(), SkillVisualFamily.Movement),
			SkillVisualAuthoring.Orchestrate(SkillBlink(), SkillVisualFamily.Movement),
			SkillVisualAuthoring.Orchestrate(SkillWarcry(), SkillVisualFamily.Movement),
			SkillBoltTrail(),
			SkillVisualAuthoring.Orchestrate(SkillAuraLoop(), SkillVisualFamily.Ward),
			BotanicalEffectAuthoring.Create(true)
		];
	}

	/// <summary>
	/// Makes the integer "theme" parameter. It defaults to the given theme cast to its enum value
	/// and is limited to 0 through VfxThemeRecolor.MaxThemeValue. The torch passes Fire explicitly
	/// and the brazier uses the default, so both end up with the same parameter.
	/// </summary>
	private static VfxParameterDefinition ThemeParam(VfxTheme defaultTheme = VfxTheme.Fire)
	{
		return VfxCatalogBuilders.IntParam("theme", (int)defaultTheme, 0, VfxThemeRecolor.MaxThemeValue);
	}

	/// <summary>
	/// Sets four level rows. The second row is all ones, which is the identity. In the other rows
	/// the first four factors scale from below 1 (0.65–0.85) up to above 1 (1.1–1.4). The fifth
	/// factor stays 1 in every row.
	/// </summary>
	private static VfxLevelSpec GeometryLockedLevels()
	{
		return new VfxLevelSpec
		{
			Overrides =
			[
				new VfxLevelMultipliers(0.65f, 0.8f, 0.85f, 0.75f, 1f),
				new VfxLevelMultipliers(1f, 1f, 1f, 1f, 1f),
				new VfxLevelMultipliers(1.15f, 1.2f, 1.1f, 1.15f, 1f),
				new VfxLevelMultipliers(1.35f, 1.4f, 1.2f, 1.3f, 1f)
			]
		};
	}

	/// <summary>
	/// Both fire fixtures share this profile, so tuning one also tunes the other. The fifth
	/// argument is BlinkMaxLength, which is 12.
	/// </summary>
	private static VfxOptimizationProfile FixtureOptimization()
	{
		return new VfxOptimizationProfile(0.42f, 0.7f, 1f, 1.3f, BlinkMaxLength, 52f, 0.25f);
	}

	/// <summary>
	/// Starts from the ambient-loop budget and sets the particle-layer cap to 6. Torch and brazier
	/// both take their budget from here.
	/// </summary>
	private static VfxBudgetSpec FixtureFireBudget()
	{
		var b = VfxBudgetSpec.AmbientLoop;
		b.MaxParticleLayers = 6;
		return b;
	}

	// Wall torch: flame, low flame, core glow, embers, smoke wisp and heat haze.
	private static VfxEffectSpec TorchWall()
	{
		// The 600-second duration suits a fixture that loops for a long time. In the secondary
		// color, 126/255 ≈ 0.494 and 32/255 ≈ 0.125, giving a dim orange with alpha 0.18.
		var e = new VfxEffectSpec
		{
			Id = "environment.torch-wall",
			Category = "environment.fire",
			DurationSeconds = 600f,
			QualityTier = VfxQualityTier.Balanced,
			Budget = FixtureFireBudget(),
			PaletteId = "living-fire",
			PrimaryColor = new VfxColor(1f, 0.62f, 0.18f, 0.96f),
			SecondaryColor = new VfxColor(0.72f, 126f / 255f, 32f / 255f, 0.18f),
			Intent = new VfxEffectIntentSpec
			{
				Purpose = "Wall-torch cup flame fixture",
				Importance = VfxImportanceTier.Ambient,
				PrimaryShape = "licking flame tongue",
				PeakSeconds = 0.35f
			}
		};
		// The controls below refer to the parameters by the names "heat", "power" and "smoke".
		// Renaming a parameter here without updating those controls leaves the controls pointing
		// at a missing name.
		e.Parameters.Add(ThemeParam(VfxTheme.Fire));
		e.Parameters.Add(VfxCatalogBuilders.PowerParam());
		e.Parameters.Add(VfxCatalogBuilders.SmokeParam());
		e.Parameters.Add(VfxCatalogBuilders.HeatParam());
		// Uses a default level spec, not GeometryLockedLevels.
		e.Levels = new VfxLevelSpec();
		e.Optimization = FixtureOptimization();
		// The main flame emits from a 0.06-radius disc with vertical jitter only. The size curve
		// rises from 0.28 to full size at 35% of a particle's life, then shrinks to 0.12, which
		// tapers the tongue. "heat" drives count, size and emission gain. "power" drives count and
		// velocity.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.flame", FlameEmitter("torch.flame",
			new VfxVec3(0f, 0.26f, 0f), 18, 16f, 0.09f, 0.3f) with
		{
			EmitShape = VfxParticleEmitShape.Disc,
			EmitRadius = 0.06f,
			PositionJitter = new VfxVec3(0f, 0.15f, 0f),
			LifetimeMinSeconds = 0.35f,
			LifetimeMaxSeconds = 0.8f,
			VelocityBase = new VfxVec3(0f, 1.15f, 0f),
			VelocitySpread = new VfxVec3(0.06f, 0.45f, 0.06f),
			BendStrength = 0.62f,
			BendFrequency = 1.25f,
			SizeCurve =
			[
				new VfxFloatKey(0f, 0.28f),
				new VfxFloatKey(0.35f, 1f),
				new VfxFloatKey(1f, 0.12f)
			]
		}, VfxLayerPriority.Core, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls =
			[
				VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2f),
				VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.45f, 0.5f, 1.8f)
			]
		});
		// A short, low flame at Important priority that fills the base under the main tongue. It
		// takes its theme color from the primary slot.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.lowflame", LowFlameEmitter("torch.lowflame", 0.055f, 0.17f, 8, 10f, 0.05f, 0.14f), VfxLayerPriority.Important,
			VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary
		});
		// Additive glow orbs inside the flame. Shader and MaskShape both use GlowOrb and should be
		// changed together. SpawnRate matches Count at 4. The color goes from pale yellow at alpha
		// 0.7 to orange at alpha 0, so each orb fades out over 0.5–0.85 seconds. "heat" scales
		// only size and gain, not count.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.core", new ParticleEmitterSpec
		{
			Id = "torch.core",
			Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
			MaskShape = VfxParticleMaskShape.GlowOrb,
			BlendMode = VfxBlendMode.Additive,
			AlphaAdditive = 1f,
			Looping = true,
			SpawnRate = 4f,
			Count = 4,
			LifetimeMinSeconds = 0.5f,
			LifetimeMaxSeconds = 0.85f,
			SizeMin = 0.08f,
			SizeMax = 0.14f,
			SpawnOffset = new VfxVec3(0f, 0.2f, 0f),
			PositionJitter = new VfxVec3(0.04f, 0.04f, 0.04f),
			VelocityBase = new VfxVec3(0f, 0.12f, 0f),
			VelocitySpread = new VfxVec3(0.03f, 0.06f, 0.03f),
			ColorStops = { new VfxColorStop(0f, new VfxColor(1f, 0.92f, 0.7f, 0.7f)), new VfxColorStop(1f, new VfxColor(1f, 0.5f, 0.1f, 0f))}
		}, VfxLayerPriority.Core, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls = [VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.4f, 2f)]
		});
		// Six looping sparks with a temperature color ramp, tagged as an environment response
		// rather than a sustained beat. "heat" raises both how many there are and how fast they
		// move.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.embers", ParticleEmitterPresets.Spark("torch.embers", 6) with
		{
			Looping = true,
			SpawnRate = 2.5f,
			SpawnOffset = new VfxVec3(0f, 0.35f, 0f),
			PositionJitter = new VfxVec3(0.06f, 0.06f, 0.06f),
			VelocityBase = new VfxVec3(0f, 1.1f, 0f),
			GravityY = 0.25f,
			TurbulenceStrength = 0.7f,
			ColorStops = VfxColorMath.TemperatureRamp()
		}, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.EnvironmentResponse,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls = [VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.6f, 0.4f, 2f)]
		});
		// A small flame tip at 0.46 height that appears only from level 3 up.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.crown", LowFlameEmitter("torch.crown", 0.045f, 0.46f, 5, 5f, 0.04f, 0.1f), VfxLayerPriority.Accent,
			VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			MinLevel = 3
		});
		// Richer levels add denser, faster embers.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.embers.rich", ParticleEmitterPresets.Spark("torch.embers.rich", 8) with
		{
			Looping = true,
			SpawnRate = 4f,
			SpawnOffset = new VfxVec3(0f, 0.4f, 0f),
			PositionJitter = new VfxVec3(0.07f, 0.07f, 0.07f),
			VelocityBase = new VfxVec3(0f, 1.3f, 0f),
			GravityY = 0.25f,
			TurbulenceStrength = 0.9f,
			SpinDegreesPerSecond = 90f,
			ColorStops = VfxColorMath.TemperatureRamp()
		}, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.EnvironmentResponse,
			ThemeSlot = VfxThemeSlot.Primary,
			MinLevel = 4
		});
		// The smoke wisp leaves ThemeSlot unset, unlike the flame layers, and appears from level
		// 2. Its color goes from dark grey at alpha 0.22 to transparent. "smoke" scales count,
		// size and gain.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.wisp", ParticleEmitterPresets.Smoke("torch.wisp", 4) with
		{
			Looping = true,
			SpawnRate = 1.5f,
			SpawnOffset = new VfxVec3(0f, 0.65f, 0f),
			PositionJitter = new VfxVec3(0.05f, 0.08f, 0.05f),
			CurlStrength = 0.5f,
			ColorStops = new System.Collections.Generic.List<VfxColorStop>
			{
				new(0f, new VfxColor(0.27f, 0.24f, 0.22f, 0.22f)),
				new(1f, VfxColor.Transparent)
			}
		}, VfxLayerPriority.Important, VfxQualityTier.Balanced) with
		{
			Beat = VfxBeatKind.Residue,
			MinLevel = 2,
			Controls = [VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 1f, 0.1f, 2.2f)]
		});
		// The heat haze is the only torch layer at the Quality tier, and it has no controls, so
		// the parameters do not change it.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("torch.haze", VfxCatalogBuilders.HeatHaze("torch.haze",
			new VfxVec3(0f, 0.5f, 0f), new VfxVec3(0.12f, 0.1f, 0.12f)), VfxLayerPriority.Accent, VfxQualityTier.Quality) with
		{
			Beat = VfxBeatKind.Residue
		});
		// Returns the spec with its layers in the order they were added.
		return e;
	}

	// Brazier cup: wider and denser than a torch, with a wide disc flame and a rising smoke column.
	private static VfxEffectSpec Brazier()
	{
		// Same structure as the torch, with a warmer palette and a deeper red secondary color at
		// alpha 0.5.
		var e = new VfxEffectSpec
		{
			Id = "environment.brazier",
			Category = "environment.fire",
			DurationSeconds = 600f,
			QualityTier = VfxQualityTier.Balanced,
			Budget = FixtureFireBudget(),
			PaletteId = "brazier-warm",
			PrimaryColor = new VfxColor(1f, 0.58f, 0.16f, 0.95f),
			SecondaryColor = new VfxColor(0.55f, 0.14f, 0.03f, 0.5f),
			Intent = new VfxEffectIntentSpec
			{
				Purpose = "Brazier bowl-fire fixture (large torches)",
				Importance = VfxImportanceTier.Ambient,
				PrimaryShape = "wide bowl flame",
				PeakSeconds = 0.4f
			}
		};
		// Same four parameters in the same order as the torch. ThemeParam's default already gives
		// Fire.
		e.Parameters.Add(ThemeParam());
		e.Parameters.Add(VfxCatalogBuilders.PowerParam());
		e.Parameters.Add(VfxCatalogBuilders.SmokeParam());
		e.Parameters.Add(VfxCatalogBuilders.HeatParam());
		e.Levels = new VfxLevelSpec();
		e.Optimization = FixtureOptimization();
		// The brazier flame is wider than the torch flame: emit radius 0.18 against 0.06, 26
		// particles against 18. It adds drag with jitter and a small wiggle. Its size curve peaks
		// slightly above 1 (1.05) before shrinking to 0.2.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.flame", FlameEmitter("brazier.flame",
			new VfxVec3(0f, 0.38f, 0f), 26, 20f, 0.14f, 0.45f) with
		{
			EmitShape = VfxParticleEmitShape.Disc,
			EmitRadius = 0.18f,
			PositionJitter = new VfxVec3(0f, 0.22f, 0f),
			LifetimeMinSeconds = 0.45f,
			LifetimeMaxSeconds = 1.05f,
			VelocityBase = new VfxVec3(0f, 1.45f, 0f),
			VelocitySpread = new VfxVec3(0.1f, 0.7f, 0.1f),
			Drag = 0.9f,
			DragJitter = 0.6f,
			WiggleAmplitude = 0.04f,
			WiggleFrequency = 5f,
			BendStrength = 0.5f,
			BendFrequency = 0.9f,
			SizeCurve =
			[
				new VfxFloatKey(0f, 0.3f),
				new VfxFloatKey(0.35f, 1.05f),
				new VfxFloatKey(1f, 0.2f)
			]
		}, VfxLayerPriority.Core, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls =
			[
				VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.75f, 0.35f, 2f),
				VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.45f, 0.5f, 1.8f)
			]
		});
		// A wider low flame than the torch's (radius argument 0.17 against 0.055), filling the
		// bowl.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.lowflame", LowFlameEmitter("brazier.lowflame", 0.17f, 0.27f, 10, 12f, 0.08f, 0.18f),
			VfxLayerPriority.Important, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary
		});
		// Larger, longer-lived glow orbs (size 0.3–0.55, life 0.8–1.4 seconds). The color comes
		// from an HSV gradient from warm orange at alpha 0.55 down to alpha 0, rather than from
		// listed stops.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.core", new ParticleEmitterSpec
		{
			Id = "brazier.core",
			Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
			MaskShape = VfxParticleMaskShape.GlowOrb,
			BlendMode = VfxBlendMode.Additive,
			AlphaAdditive = 1f,
			Looping = true,
			SpawnRate = 6f,
			Count = 6,
			LifetimeMinSeconds = 0.8f,
			LifetimeMaxSeconds = 1.4f,
			SizeMin = 0.3f,
			SizeMax = 0.55f,
			SpawnOffset = new VfxVec3(0f, 0.42f, 0f),
			PositionJitter = new VfxVec3(0.1f, 0.08f, 0.1f),
			VelocityBase = new VfxVec3(0f, 0.15f, 0f),
			VelocitySpread = new VfxVec3(0.05f, 0.08f, 0.05f),
			ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.62f, 0.22f, 0.55f), new VfxColor(1f, 0.35f, 0.06f, 0f))
		}, VfxLayerPriority.Core, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls = [VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.4f, 2f)]
		});
		// Ten sparks spread over a wider base (lateral jitter 0.18) than the torch's. The heat
		// control adds emission gain to count and velocity.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.embers", ParticleEmitterPresets.Spark("brazier.embers", 10) with
		{
			Looping = true,
			SpawnRate = 6f,
			GravityY = 0.35f,
			SpawnOffset = new VfxVec3(0f, 0.5f, 0f),
			PositionJitter = new VfxVec3(0.18f, 0.08f, 0.18f),
			VelocityBase = new VfxVec3(0f, 1.6f, 0f),
			TurbulenceStrength = 0.6f,
			ColorStops = VfxColorMath.TemperatureRamp()
		}, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.EnvironmentResponse,
			ThemeSlot = VfxThemeSlot.Primary,
			Controls = [VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleEmissionGain, 0.65f, 0.35f, 2f)]
		});
		// A brazier flame tip at 0.72 height, shown from level 3.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.crown", LowFlameEmitter("brazier.crown", 0.12f, 0.72f, 6, 6f, 0.06f, 0.14f), VfxLayerPriority.Accent,
			VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.Sustain,
			ThemeSlot = VfxThemeSlot.Primary,
			MinLevel = 3
		});
		// Richer levels add denser, faster embers.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.embers.rich", ParticleEmitterPresets.Spark("brazier.embers.rich", 10) with
		{
			Looping = true,
			SpawnRate = 5f,
			GravityY = 0.35f,
			SpawnOffset = new VfxVec3(0f, 0.55f, 0f),
			PositionJitter = new VfxVec3(0.16f, 0.08f, 0.16f),
			VelocityBase = new VfxVec3(0f, 1.7f, 0f),
			TurbulenceStrength = 0.9f,
			SpinDegreesPerSecond = 90f,
			ColorStops = VfxColorMath.TemperatureRamp()
		}, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
		{
			Beat = VfxBeatKind.EnvironmentResponse,
			ThemeSlot = VfxThemeSlot.Primary,
			MinLevel = 4
		});
		// Smoke column: a dense plume rising off the cup. MotionPattern.FlameColumn carries each puff
		// along the bendable flame curve.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.smoke", ParticleEmitterPresets.Smoke("brazier.smoke", 8) with
		{
			MotionPattern = ParticleMotionPattern.FlameColumn,
			Looping = true,
			SpawnRate = 3f,
			LifetimeMinSeconds = 1.1f,
			LifetimeMaxSeconds = 2.4f,
			SpawnOffset = new VfxVec3(0f, 0.85f, 0f),
			// Wider lateral jitter so the plume spreads outward as it rises.
			PositionJitter = new VfxVec3(0.14f, 0.12f, 0.14f),
			VelocityBase = new VfxVec3(0f, 0.85f, 0f),
			VelocitySpread = new VfxVec3(0.12f, 0.35f, 0.12f),
			SpeedVariance = 0.4f,
			Drag = 0.6f,
			BendStrength = 0.7f,
			BendFrequency = 0.6f,
			CurlStrength = 0.5f,
			ColorStops =
			[
				new VfxColorStop(0f, new VfxColor(0.32f, 0.29f, 0.27f, 0.34f)), // dense smoke body
				new VfxColorStop(0.5f, new VfxColor(0.24f, 0.22f, 0.21f, 0.24f)),
				new VfxColorStop(1f, VfxColor.Transparent)
			]
		}, VfxLayerPriority.Important, VfxQualityTier.Balanced) with
		{
			Beat = VfxBeatKind.Residue,
			Controls = [VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 1f, 0.1f, 2.2f)]
		});
		// The haze sits higher and spreads twice as wide as the torch haze. It uses the Quality
		// tier and has no controls.
		e.Layers.Add(VfxCatalogBuilders.ParticleLayer("brazier.haze", VfxCatalogBuilders.HeatHaze("brazier.haze",
			new VfxVec3(0f, 0.75f, 0f), new VfxVec3(0.24f, 0.2f, 0.24f)), VfxLayerPriority.Accent, VfxQualityTier.Quality) with
		{
			Beat = VfxBeatKind.Residue
		});
		// Returns the brazier spec with its layers in the order they were added.
		return e;
	}
}
