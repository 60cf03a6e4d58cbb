/*
 * Turns a player build into per-weapon stat records. Each Calculate method reads the weapon's
 * level from the build, uses level minus one as an index into fixed five-entry tables, and scales
 * the base values with modifiers from passive item levels via GetModifiers. Might, Area and
 * ProjectileSpeed each add 10% per level, and Cooldown removes 8% per level. Damage is rounded and
 * kept at one or more, and intervals never drop below 0.05 s. Every Calculate method throws unless
 * its weapon is owned at level 1 to 5.
 */
using CoopSurvivors.Core.Items;

namespace CoopSurvivors.Core.Combat.Weapons;

public static class WeaponStatsCalculator
{
    /// <summary>
    /// Floor for every scaled interval: at Cooldown level 13 the multiplier clamps to 0, so 1 s × 0
    /// becomes 0.05 s instead of zero.
    /// </summary>
    private const float MinimumIntervalSeconds = 0.05f;

    /// <summary>
    /// Each table holds one entry per weapon level 1 to 5, read at index level - 1, which
    /// GetWeaponLevel keeps in range.
    /// </summary>
    private static readonly int[] FireballDamage = [1, 2, 3, 4, 5];

    private static readonly int[] WhipDamage = [1, 2, 2, 3, 4];
    private static readonly float[] WhipReach = [160f, 176f, 176f, 192f, 208f];
    private static readonly float[] WhipHalfAngleDegrees = [55f, 60f, 60f, 65f, 72f];

    private static readonly int[] AuraDamage = [1, 1, 2, 2, 3];
    private static readonly float[] AuraRadius = [110f, 121f, 121f, 132f, 143f];
    private static readonly float[] AuraTickInterval = [0.75f, 0.75f, 0.75f, 0.75f, 0.65f];
    private static readonly float[] AuraSlowFraction = [0f, 0f, 0.15f, 0.15f, 0.25f];

    private static readonly int[] BladesDamage = [1, 2, 2, 3, 3];
    private static readonly int[] BladesCount = [1, 1, 2, 2, 3];
    private static readonly float[] BladesOrbitRadius = [90f, 95f, 95f, 100f, 105f];
    private static readonly float[] BladesRadius = [10f, 11f, 11f, 12f, 13f];
    private static readonly float[] BladesAngularSpeed = [2.5f, 2.5f, 2.5f, 3f, 3f];

    private static readonly int[] LightningDamage = [2, 3, 3, 4, 5];
    private static readonly int[] LightningTargets = [1, 1, 2, 2, 3];
    private static readonly float[] LightningChainRange = [220f, 220f, 220f, 242f, 242f];

    private static readonly int[] PiercingDamage = [1, 2, 2, 3, 4];
    private static readonly int[] PiercingCount = [2, 2, 4, 4, 6];
    private static readonly float[] PiercingSpeed = [900f, 990f, 990f, 990f, 990f];
    private static readonly float[] PiercingRadius = [7f, 7f, 7f, 8.5f, 8.5f];
    private static readonly float[] PiercingTravelRange = [1000f, 1000f, 1000f, 1000f, 1200f];

    /// <summary>
    /// Cooldown level 3 gives 1 - 0.24 = 0.76; from level 13 on the raw value would go negative, so
    /// Math.Max holds it at 0. The other three multipliers grow without a cap.
    /// </summary>
    public static BuildModifiers GetModifiers(PlayerBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return new BuildModifiers(
            DamageMultiplier: 1f + 0.1f * build.GetLevel(ItemId.Might),
            CooldownMultiplier: Math.Max(0f, 1f - 0.08f * build.GetLevel(ItemId.Cooldown)),
            AreaMultiplier: 1f + 0.1f * build.GetLevel(ItemId.Area),
            ProjectileSpeedMultiplier: 1f + 0.1f * build.GetLevel(ItemId.ProjectileSpeed));
    }

    public static ProjectileWeaponStats CalculateFireball(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.Fireball);
        var modifiers = GetModifiers(build);
        // Only damage comes from a per-level table; cooldown, speed and radius are CombatRules
        // constants scaled by the build's modifiers.
        var damage = ScaleDamage(FireballDamage[level - 1], modifiers.DamageMultiplier);
        var interval = ScaleInterval(CombatRules.FireballCooldownSeconds, modifiers.CooldownMultiplier);
        var speed = CombatRules.FireballSpeed * modifiers.ProjectileSpeedMultiplier;
        var radius = CombatRules.FireballRadius * modifiers.AreaMultiplier;
        // TravelRange is speed × lifetime, so ProjectileSpeed levels lengthen the flight, while
        // TargetRange stays the unscaled CombatRules.FireballRange. A fireball pierces one enemy.
        return new ProjectileWeaponStats(
            damage,
            interval,
            speed,
            TargetRange: CombatRules.FireballRange,
            LifetimeSeconds: CombatRules.FireballLifetimeSeconds,
            ProjectileRadius: radius,
            PierceCount: 1,
            TravelRange: speed * CombatRules.FireballLifetimeSeconds);
    }

    public static WhipWeaponStats CalculateWhip(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.Whip);
        var index = level - 1;
        var modifiers = GetModifiers(build);
        // From level 3 the whip also strikes backward, 0.12 s after the main swing.
        var hasBack = level >= 3;
        var reach = WhipReach[index] * modifiers.AreaMultiplier;
        // Area widens the swing angle as well as the reach: level 5's 72° at Area level 2 becomes
        // 72 × 1.2 = 86.4° before conversion to radians.
        var halfAngle = DegreesToRadians(WhipHalfAngleDegrees[index] * modifiers.AreaMultiplier);
        return new WhipWeaponStats(
            Damage: ScaleDamage(WhipDamage[index], modifiers.DamageMultiplier),
            CooldownSeconds: ScaleInterval(1f, modifiers.CooldownMultiplier),
            Reach: reach,
            HalfAngleRadians: halfAngle,
            FollowUpDelaySeconds: hasBack ? 0.12f : 0f,
            HasOppositeFollowUp: hasBack);
    }

    public static HolyAuraWeaponStats CalculateHolyAura(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.HolyAura);
        var index = level - 1;
        var modifiers = GetModifiers(build);
        // SlowFraction comes straight from the table, and no modifier scales it.
        return new HolyAuraWeaponStats(
            Damage: ScaleDamage(AuraDamage[index], modifiers.DamageMultiplier),
            TickIntervalSeconds: ScaleInterval(AuraTickInterval[index], modifiers.CooldownMultiplier),
            Radius: AuraRadius[index] * modifiers.AreaMultiplier,
            SlowFraction: AuraSlowFraction[index]);
    }

    public static OrbitingBladesWeaponStats CalculateOrbitingBlades(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.OrbitingBlades);
        var index = level - 1;
        var modifiers = GetModifiers(build);
        // Blade spin speed uses the ProjectileSpeed multiplier; the 0.55 s rehit gap shrinks with
        // Cooldown like other intervals.
        return new OrbitingBladesWeaponStats(
            Damage: ScaleDamage(BladesDamage[index], modifiers.DamageMultiplier),
            BladeCount: BladesCount[index],
            OrbitRadius: BladesOrbitRadius[index] * modifiers.AreaMultiplier,
            BladeRadius: BladesRadius[index] * modifiers.AreaMultiplier,
            AngularSpeedRadiansPerSecond: BladesAngularSpeed[index] * modifiers.ProjectileSpeedMultiplier,
            RehitIntervalSeconds: ScaleInterval(0.55f, modifiers.CooldownMultiplier));
    }

    public static LightningWeaponStats CalculateLightning(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.Lightning);
        var index = level - 1;
        var modifiers = GetModifiers(build);
        // The reach to the first target is a fixed 800 that no modifier changes; only the hop
        // distance between targets scales with Area.
        return new LightningWeaponStats(
            Damage: ScaleDamage(LightningDamage[index], modifiers.DamageMultiplier),
            CooldownSeconds: ScaleInterval(1.4f, modifiers.CooldownMultiplier),
            FirstTargetRange: 800f,
            ChainRange: LightningChainRange[index] * modifiers.AreaMultiplier,
            MaxTargets: LightningTargets[index]);
    }

    public static ProjectileWeaponStats CalculatePiercingShot(PlayerBuild build)
    {
        var level = GetWeaponLevel(build, ItemId.PiercingShot);
        var index = level - 1;
        var modifiers = GetModifiers(build);
        // Travel range is not scaled, so lifetime is derived from it: level 1 with ProjectileSpeed
        // level 1 gives 900 × 1.1 = 990, and 1000 / 990 ≈ 1.01 s. Faster shots cover the same
        // distance and expire sooner.
        var speed = PiercingSpeed[index] * modifiers.ProjectileSpeedMultiplier;
        var travel = PiercingTravelRange[index];
        return new ProjectileWeaponStats(
            Damage: ScaleDamage(PiercingDamage[index], modifiers.DamageMultiplier),
            CooldownSeconds: ScaleInterval(0.95f, modifiers.CooldownMultiplier),
            ProjectileSpeed: speed,
            TargetRange: travel,
            LifetimeSeconds: travel / speed,
            ProjectileRadius: PiercingRadius[index] * modifiers.AreaMultiplier,
            PierceCount: PiercingCount[index],
            TravelRange: travel);
    }

    /// <summary>
    /// Returns the weapon's level only when it is 1 to 5; 0 (not owned) or anything higher throws,
    /// which keeps table indexing in bounds.
    /// </summary>
    private static int GetWeaponLevel(PlayerBuild build, ItemId itemId)
    {
        ArgumentNullException.ThrowIfNull(build);
        var level = build.GetLevel(itemId);
        if (level is < 1 or > 5)
        {
            throw new InvalidOperationException(
                $"{itemId} must be owned at level 1-5 to calculate weapon stats.");
        }

        return level;
    }

    /// <summary>
    /// Example: base 3 at Might 5 is 3 × 1.5 = 4.5, which rounds away from zero to 5; base 1 × 1.1
    /// = 1.1 rounds to 1.
    /// </summary>
    private static int ScaleDamage(int baseDamage, float multiplier) =>
        Math.Max(1, (int)MathF.Round(baseDamage * multiplier, MidpointRounding.AwayFromZero));

    private static float ScaleInterval(float baseSeconds, float multiplier) =>
        Math.Max(MinimumIntervalSeconds, baseSeconds * multiplier);

    private static float DegreesToRadians(float degrees) => degrees * MathF.PI / 180f;
}
