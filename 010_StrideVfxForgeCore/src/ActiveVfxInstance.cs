/*
 * Carries the state of one running effect: fixed identity and spawn inputs set once in the
 * constructor, and runtime fields (age, position, emission scale, visibility, event cursor, stop
 * state, resource cost) that only code inside this assembly can change.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public sealed class ActiveVfxInstance
{
	public ActiveVfxInstance(
		string handle,
		string hostHandle,
		VfxEffectSpec effect,
		VfxSpawnContext spawnContext,
		VfxParameterBinding binding,
		int depth,
		IReadOnlyList<VfxTimedEventSpec> scheduledEvents)
	{
		Handle = handle;
		HostHandle = hostHandle;
		Effect = effect;
		SpawnContext = spawnContext;
		Binding = binding;
		Depth = depth;
		ScheduledEvents = scheduledEvents;
		// Starts at the spawn position so a position exists before any runtime update.
		LastKnownPosition = spawnContext.Position;
	}

	public string Handle { get; }

	public string HostHandle { get; }

	public VfxEffectSpec Effect { get; }

	public VfxSpawnContext SpawnContext { get; }

	public VfxParameterBinding Binding { get; internal set; }

	public int Depth { get; }

	public IReadOnlyList<VfxTimedEventSpec> ScheduledEvents { get; }

	public string Tag => SpawnContext.Tag;

	public long OwnerId => SpawnContext.OwnerId;

	public float AgeSeconds { get; internal set; }

	public VfxVec3 LastKnownPosition { get; internal set; }
	internal float EmissionScale { get; set; } = 1f;
	public bool IsCurrentlyVisible { get; internal set; } = true;

	/// <summary>
	/// Cursor into ScheduledEvents, starting at zero.
	/// </summary>
	internal int NextEventIndex { get; set; }

	internal VfxStopState? StopState { get; set; }

	internal VfxResourceCost ResourceCost { get; set; }

	/// <summary>
	/// Stopping is defined only by StopState being set.
	/// </summary>
	public bool IsStopping => StopState is not null;
}
