/*
 * Immutable positional records hold the tuning numbers for three weapon styles and a set of build
 * multipliers; being records, they compare by value and change only through copies made with
 * 'with' expressions.
 */
namespace CoopSurvivors.Core.Combat.Weapons;

/// <summary>
/// Each field is a float factor rather than an absolute stat.
/// </summary>
public sealed record BuildModifiers(
    float DamageMultiplier,
    float CooldownMultiplier,
    float AreaMultiplier,
    float ProjectileSpeedMultiplier);

public sealed record ProjectileWeaponStats(
    int Damage,
    float CooldownSeconds,
    float ProjectileSpeed,
    float TargetRange,
    float LifetimeSeconds,
    float ProjectileRadius,
    int PierceCount,
    float TravelRange);

public sealed record WhipWeaponStats(
    int Damage,
    float CooldownSeconds,
    float Reach,
    float HalfAngleRadians,
    float FollowUpDelaySeconds,
    bool HasOppositeFollowUp);

public sealed record HolyAuraWeaponStats(
    int Damage,
    float TickIntervalSeconds,
    float Radius,
    float SlowFraction);
