namespace CoopSurvivors.Core.Combat.Weapons;

/// <summary>
/// Tuning values for the starter orbiting blades weapon.
/// </summary>
/// <param name="Damage">Damage a blade deals per rehit against one enemy.</param>
/// <param name="BladeCount">Number of evenly spaced blades orbiting the player.</param>
/// <param name="OrbitRadius">Distance in world units from the player to the blade path.</param>
/// <param name="BladeRadius">Radius of one blade's circular hitbox in world units.</param>
/// <param name="AngularSpeedRadiansPerSecond">Blade rotation speed in radians per second.</param>
/// <param name="RehitIntervalSeconds">Minimum seconds between damage ticks against the same enemy.</param>
public sealed record OrbitingBladesWeaponStats(
    int Damage,
    int BladeCount,
    float OrbitRadius,
    float BladeRadius,
    float AngularSpeedRadiansPerSecond,
    float RehitIntervalSeconds);
