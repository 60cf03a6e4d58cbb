/*
 * Returns the largest slow among the auras whose circle contains the enemy, so overlapping auras
 * never stack, and an enemy touched by no aura gets 0.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace CoopSurvivors.Core.Combat.Weapons;

public static class HolyAuraRules
{
    public static float GetStrongestSlowFraction(Vector2 enemyPosition, IReadOnlyList<AuraInfluence> auras)
    {
        ArgumentNullException.ThrowIfNull(auras);

        var strongest = 0.0f;
        foreach (var aura in auras)
        {
            var radius = MathF.Max(0.0f, aura.Radius);
            if (Vector2.DistanceSquared(enemyPosition, aura.Center) > radius * radius)
            {
                continue;
            }

            // Each slow is clamped to 0..0.95 before comparing, so 1.2 counts as 0.95 and -0.3
            // counts as 0.
            strongest = MathF.Max(strongest, MathF.Min(0.95f, MathF.Max(0.0f, aura.SlowFraction)));
        }

        return strongest;
    }
}
