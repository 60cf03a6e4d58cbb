namespace CoopSurvivors.Core.Combat.Weapons;

/// <summary>
/// Tuning values for the starter lightning weapon.
/// </summary>
/// <param name="Damage">Damage dealt by every lightning hit.</param>
/// <param name="CooldownSeconds">Seconds between strikes — the attack cadence.</param>
/// <param name="FirstTargetRange">Maximum distance in world units from the player to the first target.</param>
/// <param name="ChainRange">Maximum distance in world units between consecutive chain targets.</param>
/// <param name="MaxTargets">Total targets struck per strike, counting the first target.</param>
public sealed record LightningWeaponStats(
    int Damage,
    float CooldownSeconds,
    float FirstTargetRange,
    float ChainRange,
    int MaxTargets);
