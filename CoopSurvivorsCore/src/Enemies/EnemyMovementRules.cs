/*
 * Moves an enemy one frame toward the closest of several target points. It uses the fixed walker
 * speed scaled by a multiplier held in [0, 1], then clamps the result into a fixed rectangle
 * around the origin. Every return path goes through ClampToArena, so even a frame without movement
 * pulls an out-of-bounds position back inside.
 */
namespace CoopSurvivors.Core.Enemies;

using System.Numerics;

public static class EnemyMovementRules
{
    public const float WalkerSpeed = 92f;
    public const float EnemyRadius = 20f;

    public static Vector2 StepTowardNearest(
        Vector2 position,
        IReadOnlyList<Vector2> targets,
        float deltaSeconds,
        float speedMultiplier = 1f)
    {
        if (targets.Count == 0 || deltaSeconds <= 0f)
        {
            return ClampToArena(position);
        }

        var nearestTarget = targets[0];
        var nearestDistanceSquared = Vector2.DistanceSquared(position, nearestTarget);
        // On equal distances, the earlier index is kept.
        for (var index = 1; index < targets.Count; index++)
        {
            var distanceSquared = Vector2.DistanceSquared(position, targets[index]);
            if (distanceSquared >= nearestDistanceSquared)
            {
                continue;
            }

            nearestTarget = targets[index];
            nearestDistanceSquared = distanceSquared;
        }

        var delta = nearestTarget - position;
        if (delta.LengthSquared() < 0.0001f)
        {
            return ClampToArena(position);
        }

        var direction = Vector2.Normalize(delta);
        // Multipliers above 1 are capped, so the enemy cannot move faster than WalkerSpeed. A
        // multiplier of 0 leaves the enemy in place.
        var multiplier = Math.Clamp(speedMultiplier, 0f, 1f);
        // For example, 0.5 seconds at multiplier 1 gives a step of 92 × 0.5 = 46 units.
        var step = WalkerSpeed * multiplier * deltaSeconds;
        // A target within one step is already reached: a full step would pass it and the enemy
        // would jitter around it, so the enemy stays put.
        if (delta.LengthSquared() <= step * step)
        {
            return ClampToArena(position);
        }

        return ClampToArena(position + direction * step);
    }

    private static Vector2 ClampToArena(Vector2 position)
    {
        // The arena spans -1180 to 1180 on X and -680 to 680 on Y; these limits apply to every
        // result.
        const float maxX = 1180f;
        const float maxY = 680f;
        return new Vector2(
            Math.Clamp(position.X, -maxX, maxX),
            Math.Clamp(position.Y, -maxY, maxY));
    }
}
