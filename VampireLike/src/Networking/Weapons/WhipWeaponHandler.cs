/*
 * Runs the whip weapon on the server each tick. It first counts down any pending reverse swing and
 * then the cooldown. When ready, it aims at the best enemy direction, damages every enemy in that
 * sector and announces the swing. All timers live in the runtime state passed in.
 */
using System.Numerics;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

internal sealed class WhipWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.Whip;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds)
    {
        // Stats are recomputed from the build on each tick, so build changes apply at once.
        var stats = WeaponStatsCalculator.CalculateWhip(context.Build);
        // The follow-up timer runs apart from the cooldown, so the reverse swing still fires while
        // the main cooldown is counting down.
        if (runtime.FollowUpPending)
        {
            runtime.FollowUpRemainingSeconds -= deltaSeconds;
            if (runtime.FollowUpRemainingSeconds <= 0f)
            {
                ExecuteSwing(context, runtime.FollowUpDirection, stats);
                runtime.FollowUpPending = false;
                runtime.FollowUpRemainingSeconds = 0f;
            }
        }

        runtime.CooldownRemainingSeconds -= deltaSeconds;
        if (runtime.CooldownRemainingSeconds > 0f)
        {
            return;
        }

        var direction = WeaponTargetingRules.FindBestWhipDirection(
            context.OwnerPosition,
            context.EnemyPositions,
            stats.Reach,
            stats.HalfAngleRadians);
        // A zero direction means no target. Holding the cooldown at zero makes the next tick retry
        // instead of letting it keep going negative.
        if (direction == Vector2.Zero)
        {
            runtime.CooldownRemainingSeconds = 0f;
            return;
        }

        ExecuteSwing(context, direction, stats);
        if (stats.HasOppositeFollowUp)
        {
            runtime.FollowUpPending = true;
            runtime.FollowUpRemainingSeconds = stats.FollowUpDelaySeconds;
            // The follow-up swings opposite the main swing, e.g. main (1,0) gives follow-up
            // (-1,0).
            runtime.FollowUpDirection = -direction;
        }
        runtime.CooldownRemainingSeconds = stats.CooldownSeconds;
    }

    private static void ExecuteSwing(
        ServerWeaponUpdateContext context,
        Vector2 direction,
        WhipWeaponStats stats)
    {
        var enemyIds = WeaponTargetingRules.FindEnemiesInWhipSector(
            context.OwnerPosition,
            direction,
            context.EnemyPositions,
            stats.Reach,
            stats.HalfAngleRadians);
        foreach (var enemyId in enemyIds)
        {
            context.DamageEnemy(enemyId, stats.Damage);
        }

        context.EmitWhipSwing(new WhipSwingRequest(
            context.OwnerPeerId,
            context.OwnerPosition,
            direction,
            stats.Reach,
            stats.HalfAngleRadians));
    }
}
