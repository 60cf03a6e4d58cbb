/*
 * Fires one straight projectile per cooldown for a weapon, using stats that the caller's
 * calculateStats derives from the owner's build. Each shot aims at the nearest enemy within the
 * target range and is spawned through the context. When no shot is possible, the cooldown is left
 * at zero so the next tick tries again.
 */
using System;
using System.Numerics;
using CoopSurvivors.Core.Combat;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// The shared rule of the straight-flying weapons: fire at the nearest enemy in range whenever the
/// cooldown has run out.
/// </summary>
internal static class ProjectileWeaponFiring
{
    public static void Update(
        ServerWeaponUpdateContext context,
        WeaponRuntimeState runtime,
        float deltaSeconds,
        ItemId weaponId,
        Func<PlayerBuild, ProjectileWeaponStats> calculateStats)
    {
        // For example, 0.3 s left with a 0.5 s tick reaches -0.2, and the weapon fires.
        runtime.CooldownRemainingSeconds -= deltaSeconds;
        if (runtime.CooldownRemainingSeconds > 0f)
        {
            return;
        }

        var stats = calculateStats(context.Build);
        var target = CombatRules.FindNearestEnemyId(
            context.OwnerPosition,
            context.EnemyPositions,
            stats.TargetRange);

        if (target is null ||
            !context.EnemyPositions.TryGetValue(target.Value, out var targetPosition))
        {
            // The cooldown is zeroed rather than reset, so the weapon fires as soon as a target
            // appears.
            runtime.CooldownRemainingSeconds = 0f;
            return;
        }

        var direction = CombatRules.DirectionTo(context.OwnerPosition, targetPosition);
        // An owner standing exactly on the target gives no direction, so no shot is made.
        if (direction == Vector2.Zero)
        {
            runtime.CooldownRemainingSeconds = 0f;
            return;
        }

        context.SpawnProjectile(new ProjectileSpawnRequest(
            weaponId,
            context.OwnerPeerId,
            context.OwnerPosition,
            direction * stats.ProjectileSpeed,
            stats.LifetimeSeconds,
            stats.Damage,
            stats.ProjectileRadius,
            stats.PierceCount));
        // The reset drops any overshoot; -0.2 becomes the full cooldown, not the cooldown minus
        // 0.2.
        runtime.CooldownRemainingSeconds = stats.CooldownSeconds;
    }
}
