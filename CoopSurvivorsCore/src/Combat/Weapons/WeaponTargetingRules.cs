/*
 * Pure geometry helpers that pick a whip facing, list enemies inside a whip sector, build a
 * lightning chain, place orbiting blades, and decide whether a projectile or blade may hit.
 * Enemies arrive as a map from entity id to position. Near-equal choices, within 0.001, resolve
 * toward the lower entity id. FindBestWhipDirection calls FindEnemiesInWhipSector once per
 * candidate enemy, and BuildLightningChain calls FindNearestUnused once per link, growing the
 * chain from the last target hit.
 */
using System.Numerics;

namespace CoopSurvivors.Core.Combat.Weapons;

public static class WeaponTargetingRules
{
    /// <summary>
    /// Compared against squared lengths, so it means a distance under 0.01; such offsets are
    /// treated as having no usable direction.
    /// </summary>
    private const float DirectionEpsilonSquared = 0.0001f;
    /// <summary>
    /// Lets an enemy lying exactly on the sector edge still count despite float error in the dot
    /// product.
    /// </summary>
    private const float AngleEpsilon = 0.00001f;

    /// <summary>
    /// Tries the direction toward each enemy within reach as a facing and keeps the one whose
    /// sector holds the most enemies, then the smallest sum of squared distances, then the lower
    /// id. Returns Vector2.Zero when no enemy lies between 0.01 and reach.
    /// </summary>
    public static Vector2 FindBestWhipDirection(
        Vector2 origin,
        IReadOnlyDictionary<int, Vector2> enemies,
        float reach,
        float halfAngleRadians)
    {
        ArgumentNullException.ThrowIfNull(enemies);

        var bestDirection = Vector2.Zero;
        var bestCount = 0;
        var bestDistance = float.PositiveInfinity;
        var bestEntityId = int.MaxValue;

        foreach (var (entityId, position) in enemies.OrderBy(pair => pair.Key))
        {
            var toTarget = position - origin;
            if (toTarget.LengthSquared() > reach * reach || toTarget.LengthSquared() < DirectionEpsilonSquared)
            {
                continue;
            }

            var direction = Vector2.Normalize(toTarget);
            var targets = FindEnemiesInWhipSector(origin, direction, enemies, reach, halfAngleRadians);
            var totalDistance = 0f;
            foreach (var targetId in targets)
            {
                totalDistance += Vector2.DistanceSquared(origin, enemies[targetId]);
            }

            // Each candidate is inside its own sector (dot of 1), so the first valid candidate
            // always beats the starting count of 0.
            if (targets.Count < bestCount)
            {
                continue;
            }

            if (targets.Count == bestCount && totalDistance > bestDistance)
            {
                continue;
            }

            // Candidates come in ascending id order, so a near-equal total keeps the earlier,
            // lower-id direction.
            if (targets.Count == bestCount && MathF.Abs(totalDistance - bestDistance) < 0.001f && entityId >= bestEntityId)
            {
                continue;
            }

            bestDirection = direction;
            bestCount = targets.Count;
            bestDistance = totalDistance;
            bestEntityId = entityId;
        }

        return bestDirection;
    }

    /// <summary>
    /// Returns matching ids in ascending order; a negative half angle counts as zero, and a
    /// negative reach or a near-zero facing returns an empty list.
    /// </summary>
    public static IReadOnlyList<int> FindEnemiesInWhipSector(
        Vector2 origin,
        Vector2 facing,
        IReadOnlyDictionary<int, Vector2> enemies,
        float reach,
        float halfAngleRadians)
    {
        ArgumentNullException.ThrowIfNull(enemies);
        if (reach < 0f || facing.LengthSquared() < DirectionEpsilonSquared)
        {
            return [];
        }

        var normalizedFacing = Vector2.Normalize(facing);
        var reachSquared = reach * reach;
        // A 60° half angle gives cos = 0.5, so an enemy counts when its direction is within 60°
        // either side of the facing.
        var minimumDot = MathF.Cos(Math.Max(0f, halfAngleRadians));
        var result = new List<int>();

        foreach (var (entityId, position) in enemies.OrderBy(pair => pair.Key))
        {
            var toTarget = position - origin;
            var distanceSquared = toTarget.LengthSquared();
            if (distanceSquared > reachSquared)
            {
                continue;
            }

            // An enemy almost on the origin has no direction to test and counts as hit.
            if (distanceSquared < DirectionEpsilonSquared)
            {
                result.Add(entityId);
                continue;
            }

            var dot = Vector2.Dot(Vector2.Normalize(toTarget), normalizedFacing);
            if (dot + AngleEpsilon >= minimumDot)
            {
                result.Add(entityId);
            }
        }

        return result;
    }

    /// <summary>
    /// The first hop searches from origin within firstTargetRange, and later hops search from the
    /// last target within chainRange, with each enemy used at most once. Example: chain range 220,
    /// maxTargets 3, A at 100 from origin, B at 150 from A, C at 300 from B gives [A, B].
    /// </summary>
    public static IReadOnlyList<int> BuildLightningChain(
        Vector2 origin,
        IReadOnlyDictionary<int, Vector2> enemies,
        float firstTargetRange,
        float chainRange,
        int maxTargets)
    {
        ArgumentNullException.ThrowIfNull(enemies);
        if (maxTargets <= 0 || enemies.Count == 0)
        {
            return [];
        }

        var result = new List<int>(maxTargets);
        var used = new HashSet<int>();
        var currentPosition = origin;
        var currentRange = Math.Max(0f, firstTargetRange);

        while (result.Count < maxTargets)
        {
            var nextTarget = FindNearestUnused(currentPosition, enemies, used, currentRange);
            if (nextTarget is null)
            {
                break;
            }

            result.Add(nextTarget.Value);
            used.Add(nextTarget.Value);
            currentPosition = enemies[nextTarget.Value];
            currentRange = Math.Max(0f, chainRange);
        }

        return result;
    }

    /// <summary>
    /// Blades are spaced evenly by 2π / bladeCount, so 3 blades sit at offsets 0, 2.09 and 4.19
    /// radians from the shared rotating angle. A negative radius collapses to the owner's position.
    /// </summary>
    public static Vector2 GetOrbitBladePosition(
        Vector2 ownerPosition,
        float phase,
        float angularSpeed,
        double elapsedSeconds,
        int bladeIndex,
        int bladeCount,
        float orbitRadius)
    {
        if (bladeCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bladeCount));
        }

        if (bladeIndex < 0 || bladeIndex >= bladeCount)
        {
            throw new ArgumentOutOfRangeException(nameof(bladeIndex));
        }

        var angle = phase + (angularSpeed * (float)elapsedSeconds) + ((MathF.PI * 2f / bladeCount) * bladeIndex);
        var clampedRadius = Math.Max(0f, orbitRadius);
        return ownerPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * clampedRadius;
    }

    /// <summary>
    /// A projectile may hit each enemy once, and only while it has pierce left.
    /// </summary>
    public static bool CanProjectileHit(
        int enemyId,
        IReadOnlySet<int> hitEnemyIds,
        int remainingPierce)
    {
        ArgumentNullException.ThrowIfNull(hitEnemyIds);
        return remainingPierce > 0 && !hitEnemyIds.Contains(enemyId);
    }

    /// <summary>
    /// The 1e-6 slack lets an exact interval pass: last hit 2.0, interval 0.55, now 2.55 allows a
    /// rehit.
    /// </summary>
    public static bool CanOrbitBladeRehit(
        double now,
        double lastHit,
        float intervalSeconds)
    {
        var interval = Math.Max(0f, intervalSeconds);
        return now - lastHit + 0.000001d >= interval;
    }

    /// <summary>
    /// Returns the closest enemy not yet used within maxRange, or null when none qualifies.
    /// </summary>
    private static int? FindNearestUnused(
        Vector2 origin,
        IReadOnlyDictionary<int, Vector2> enemies,
        IReadOnlySet<int> used,
        float maxRange)
    {
        var maxRangeSquared = maxRange * maxRange;
        var bestDistance = float.PositiveInfinity;
        int? best = null;

        foreach (var (entityId, position) in enemies)
        {
            if (used.Contains(entityId))
            {
                continue;
            }

            var distanceSquared = Vector2.DistanceSquared(origin, position);
            if (distanceSquared > maxRangeSquared)
            {
                continue;
            }

            // Distances within 0.001 of the best count as a tie and go to the lower id, since
            // dictionary order is not sorted here.
            if (distanceSquared < bestDistance
                || (MathF.Abs(distanceSquared - bestDistance) < 0.001f && (best is null || entityId < best.Value)))
            {
                best = entityId;
                bestDistance = distanceSquared;
            }
        }

        return best;
    }
}
