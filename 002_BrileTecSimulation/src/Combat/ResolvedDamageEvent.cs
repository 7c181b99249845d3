namespace BrileTec.Simulation.Combat;

/// <summary>Authoritative resolved hit.</summary>
/// <param name="Request">Original deterministic request.</param>
/// <param name="FinalDamage">Damage applied.</param>
/// <param name="WasCritical">True when critical multiplier affected the result.</param>
/// <param name="WasLethal">True when target HP reached zero from this event.</param>
public readonly record struct ResolvedDamageEvent(
	DamageRequest Request,
	float FinalDamage,
	bool WasCritical,
	bool WasLethal);
