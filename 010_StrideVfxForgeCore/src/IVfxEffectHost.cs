/*
 * Backend contract: Spawn yields a host handle or a failure reason, and ticks, parameter updates
 * and despawn then address the effect by that handle.
 */
namespace StrideVfxForge.Core;

public interface IVfxEffectHost
{
	bool Spawn(VfxEffectSpec effect, VfxSpawnContext context, out string? hostHandle, out string failureReason);

	void Tick(string hostHandle, float deltaTimeSeconds, float ageSeconds);

	void Despawn(string hostHandle);

	bool Prewarm(VfxEffectSpec effect, out string failureReason);

	void UpdateParameters(string hostHandle, VfxParameterBinding binding);

	/// <summary>
	/// Empty default bodies let a host skip stop, fade and visibility.
	/// </summary>
	void StopEmitting(string hostHandle)
	{
	}

	void SetFade(string hostHandle, float fade)
	{
	}

	void SetVisible(string hostHandle, bool visible)
	{
	}

}
