namespace CoopSurvivors.Core.Combat.Weapons;

/// <summary>
/// Stats for straight-flying weapons. MaxTravelDistance caps distance flown, and Pierce is how many
/// enemies one shot may hit.
/// </summary>
public readonly record struct ProjectileWeaponStats(
    int Damage,
    float IntervalSeconds,
    float Speed,
    float Range,
    float Lifetime,
    float HitRadius,
    int Pierce,
    float MaxTravelDistance);

/// <summary>
/// Stats for the sweeping strike; HalfAngleRadians is measured from the facing to either edge of
/// the sector.
/// </summary>
public readonly record struct WhipWeaponStats(
    int Damage,
    float IntervalSeconds,
    float Reach,
    float HalfAngleRadians,
    float StunSeconds,
    bool HasBack);

public readonly record struct HolyAuraWeaponStats(
    int Damage,
    float TickIntervalSeconds,
    float Radius,
    float SlowFraction);

public readonly record struct OrbitingBladesWeaponStats(
    int Damage,
    int BladeCount,
    float OrbitRadius,
    float BladeRadius,
    float AngularSpeedRadians,
    float RetriggerSeconds);

/// <summary>
/// MaximumTargets counts the first target plus every jump of the chain.
/// </summary>
public readonly record struct LightningWeaponStats(
    int Damage,
    float IntervalSeconds,
    float FirstTargetRange,
    float ChainRange,
    int MaximumTargets);
