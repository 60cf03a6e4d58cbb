/*
 * Pure combat helpers with no state. They pick the nearest enemy within range, turn an offset into
 * a unit aim direction, subtract damage with a floor of zero, and test a round projectile against
 * an enemy circle. The enemy circle's radius comes from EnemyMovementRules. Calls can come in any
 * order.
 */
namespace CoopSurvivors.Core.Combat;

using System.Numerics;
using CoopSurvivors.Core.Enemies;

public static class CombatRules
{
    public const int WalkerMaxHealth = 3;
    public const int FireballDamage = 1;
    public const float FireballCooldownSeconds = 0.75f;
    public const float FireballSpeed = 720f;
    public const float FireballRange = 900f;
    public const float FireballLifetimeSeconds = 2f;
    public const float FireballRadius = 8f;

    public static int? FindNearestEnemyId(Vector2 origin, IReadOnlyDictionary<int, Vector2> enemies, float maxRange)
    {
        var maxDistanceSquared = maxRange * maxRange;
        int? nearestId = null;
        // The running best starts at the range limit, so the first test also drops out-of-range
        // enemies. If the dictionary is empty or nothing is in range, the result is null.
        var nearestDistanceSquared = maxDistanceSquared;

        foreach (var (enemyId, enemyPosition) in enemies)
        {
            var distanceSquared = Vector2.DistanceSquared(origin, enemyPosition);
            if (distanceSquared > nearestDistanceSquared)
            {
                continue;
            }

            // An enemy exactly at maxRange still passes while nothing is chosen. For example, with
            // range 10 and an enemy at distance 10, the test 100 > 100 fails and that enemy is
            // taken. On equal distances, the enemy enumerated first wins.
            if (nearestId.HasValue && distanceSquared >= nearestDistanceSquared)
            {
                continue;
            }

            nearestId = enemyId;
            nearestDistanceSquared = distanceSquared;
        }

        return nearestId;
    }

    public static Vector2 DirectionTo(Vector2 origin, Vector2 target)
    {
        var delta = target - origin;
        // Offsets shorter than 0.01 units give the zero vector instead of normalizing a near-zero
        // length.
        return delta.LengthSquared() < 0.0001f ? Vector2.Zero : Vector2.Normalize(delta);
    }

    /// <summary>
    /// Negative damage counts as zero, so it never heals. Health never drops below zero: health 1
    /// with damage 3 gives 0.
    /// </summary>
    public static int ApplyDamage(int currentHealth, int damage) =>
        Math.Max(0, currentHealth - Math.Max(0, damage));

    public static bool ProjectileHitsEnemy(
        Vector2 projectilePosition,
        Vector2 enemyPosition,
        float projectileRadius)
    {
        // A negative projectile radius counts as zero. Touching counts as a hit: radius 8 plus 20
        // gives 28, so any distance up to and including 28 hits.
        var collisionRadius = Math.Max(0f, projectileRadius) + EnemyMovementRules.EnemyRadius;
        return Vector2.DistanceSquared(projectilePosition, enemyPosition) <= collisionRadius * collisionRadius;
    }
}
