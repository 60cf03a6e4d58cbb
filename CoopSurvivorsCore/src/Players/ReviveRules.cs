/*
 * Revive math for a downed player: while a reviver is within range, elapsed time adds to progress,
 * which saturates at the full duration, and finishing restores a fraction of max HP. Progress is
 * passed in and returned, so the caller stores it between calls.
 */
using System.Numerics;

namespace CoopSurvivors.Core.Players;

/// <summary>Pure deterministic math for server-authoritative proximity reviving.</summary>
public static class ReviveRules
{
    public const float ReviveRadius = 120f;
    public const double ReviveDurationSeconds = 5.0;
    public const double ReviveHealthFraction = 0.30;
    public const double PostReviveInvulnerabilitySeconds = 2.0;

    public static bool IsReviverInRange(Vector2 reviverPosition, Vector2 downedPosition)
    {
        var radiusSq = ReviveRadius * ReviveRadius;
        return Vector2.DistanceSquared(reviverPosition, downedPosition) <= radiusSq;
    }

    public static double AccumulateProgress(
        double currentSeconds,
        double deltaSeconds,
        bool reviverInRange)
    {
        // Progress with no reviver in range is clamped and held, not reset.
        var clamped = Math.Clamp(currentSeconds, 0.0, ReviveDurationSeconds);
        if (!reviverInRange)
        {
            return clamped;
        }

        // Negative deltas count as zero, so progress never drops.
        var delta = Math.Max(0.0, deltaSeconds);
        return Math.Clamp(clamped + delta, 0.0, ReviveDurationSeconds);
    }

    public static bool IsComplete(double progressSeconds) =>
        progressSeconds >= ReviveDurationSeconds;

    public static float NormalizeProgress(double progressSeconds)
    {
        var clamped = Math.Clamp(progressSeconds, 0.0, ReviveDurationSeconds);
        return (float)(clamped / ReviveDurationSeconds);
    }

    public static int CalculateReviveHp(int maxHp)
    {
        var max = Math.Max(1, maxHp);
        // Rounds half away from zero: max 100 gives 30, and max 1 rounds to 0, which the clamp
        // raises to 1.
        var raw = (int)Math.Round(max * ReviveHealthFraction, MidpointRounding.AwayFromZero);
        return Math.Clamp(raw, 1, max);
    }
}
