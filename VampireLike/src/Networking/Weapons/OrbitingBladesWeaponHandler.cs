/*
 * Server-side hit handling for the orbiting blades weapon: each update recomputes stats from the
 * owner's build and re-emits orbit state when the weapon level changes. It then tests every blade
 * against every enemy. Blade positions come from the runtime phase offset and combat time, so hits
 * follow the orbit the emitted state describes.
 */
using System.Linq;
using System.Numerics;
using CoopSurvivors.Core.Combat;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

internal sealed class OrbitingBladesWeaponHandler : IServerWeaponHandler
{
    /// <summary>
    /// Hit records older than this many combat seconds are dropped, which bounds the history for
    /// enemies that stay alive but out of reach.
    /// </summary>
    private const double HitHistoryRetentionSeconds = 5.0;

    public ItemId WeaponId => ItemId.OrbitingBlades;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds)
    {
        var stats = WeaponStatsCalculator.CalculateOrbitingBlades(context.Build);
        var level = context.Build.GetLevel(ItemId.OrbitingBlades);
        if (runtime.LastReplicatedLevel != level)
        {
            // Phase at the current combat time: offset 0.5, speed 2 rad/s and time 10 s give 20.5,
            // so receivers start the orbit where the server has it.
            var currentPhase = runtime.OrbitPhase + stats.AngularSpeedRadiansPerSecond * (float)context.CombatTimeSeconds;
            context.EmitOrbitState(new OrbitStateRequest(
                context.OwnerPeerId,
                stats.BladeCount,
                stats.OrbitRadius,
                stats.AngularSpeedRadiansPerSecond,
                stats.BladeRadius,
                currentPhase));
            // Storing the level stops the state from being re-emitted on every update.
            runtime.LastReplicatedLevel = level;
        }

        PruneHitHistory(runtime, context);

        // Comparing squared distances avoids a square root per pair; blade radius 12 gives range
        // 32, compared against 1024.
        var hitRange = stats.BladeRadius + 20f;
        var hitRangeSquared = hitRange * hitRange;
        for (var bladeIndex = 0; bladeIndex < stats.BladeCount; bladeIndex++)
        {
            var bladePosition = WeaponTargetingRules.GetOrbitBladePosition(
                context.OwnerPosition,
                runtime.OrbitPhase,
                stats.AngularSpeedRadiansPerSecond,
                context.CombatTimeSeconds,
                bladeIndex,
                stats.BladeCount,
                stats.OrbitRadius);

            foreach (var (enemyId, enemyPosition) in context.EnemyPositions)
            {
                if (Vector2.DistanceSquared(bladePosition, enemyPosition) > hitRangeSquared)
                {
                    continue;
                }

                var hitKey = (bladeIndex, enemyId);
                if (runtime.OrbitLastHitAt.TryGetValue(hitKey, out var previousHitAt) &&
                    !WeaponTargetingRules.CanOrbitBladeRehit(
                        context.CombatTimeSeconds,
                        previousHitAt,
                        stats.RehitIntervalSeconds))
                {
                    continue;
                }

                // The key holds both blade and enemy, so different blades can each hit the same
                // enemy within one rehit interval.
                runtime.OrbitLastHitAt[hitKey] = context.CombatTimeSeconds;
                context.DamageEnemy(enemyId, stats.Damage);
            }
        }
    }

    private static void PruneHitHistory(WeaponRuntimeState runtime, ServerWeaponUpdateContext context)
    {
        if (runtime.OrbitLastHitAt.Count == 0)
        {
            return;
        }

        // Keys are copied to an array before removal, so the collection is not changed while the
        // query enumerates it.
        foreach (var key in runtime.OrbitLastHitAt
                     .Where(entry => !context.EnemyPositions.ContainsKey(entry.Key.EnemyId) ||
                                     context.CombatTimeSeconds - entry.Value > HitHistoryRetentionSeconds)
                     .Select(entry => entry.Key)
                     .ToArray())
        {
            runtime.OrbitLastHitAt.Remove(key);
        }
    }
}
