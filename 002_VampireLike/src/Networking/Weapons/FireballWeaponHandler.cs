using System.Numerics;
using CoopSurvivors.Core.Combat;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// The starter weapon: each cooldown it shoots one fireball at the nearest enemy in range.
/// </summary>
internal sealed class FireballWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.Fireball;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds)
    {
        runtime.CooldownRemainingSeconds -= deltaSeconds;
        if (runtime.CooldownRemainingSeconds > 0f)
        {
            return;
        }

        var stats = WeaponStatsCalculator.CalculateFireball(context.Build);
        var target = CombatRules.FindNearestEnemyId(context.OwnerPosition, context.EnemyPositions, stats.TargetRange);
        var direction = target is { } enemyId
            ? CombatRules.DirectionTo(context.OwnerPosition, context.EnemyPositions[enemyId])
            : Vector2.Zero;
        // Without a target, or with one standing on the owner, the weapon stays ready and fires on
        // the first tick that gives it a direction.
        if (direction == Vector2.Zero)
        {
            runtime.CooldownRemainingSeconds = 0f;
            return;
        }

        context.SpawnProjectile(new ProjectileSpawnRequest(
            ItemId.Fireball,
            context.OwnerPeerId,
            context.OwnerPosition,
            direction * stats.ProjectileSpeed,
            stats.LifetimeSeconds,
            stats.Damage,
            stats.ProjectileRadius,
            stats.PierceCount));
        runtime.CooldownRemainingSeconds = stats.CooldownSeconds;
    }
}
