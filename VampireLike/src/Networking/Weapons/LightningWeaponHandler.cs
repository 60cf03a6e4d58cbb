using System.Collections.Generic;
using System.Numerics;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// Lightning: each cooldown it strikes the nearest enemy in range at once and chains on to the
/// nearest unhit enemies, damaging every link.
/// </summary>
internal sealed class LightningWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.Lightning;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds)
    {
        runtime.CooldownRemainingSeconds -= deltaSeconds;
        if (runtime.CooldownRemainingSeconds > 0f)
        {
            return;
        }

        var stats = WeaponStatsCalculator.CalculateLightning(context.Build);
        var chain = WeaponTargetingRules.BuildLightningChain(
            context.OwnerPosition,
            context.EnemyPositions,
            stats.FirstTargetRange,
            stats.ChainRange,
            stats.MaxTargets);
        if (chain.Count == 0)
        {
            runtime.CooldownRemainingSeconds = 0f;
            return;
        }

        // The drawn chain starts at the owner and runs through each struck enemy in order.
        var points = new List<Vector2>(chain.Count + 1) { context.OwnerPosition };
        foreach (var enemyId in chain)
        {
            points.Add(context.EnemyPositions[enemyId]);
            context.DamageEnemy(enemyId, stats.Damage);
        }

        context.EmitLightning(new LightningChainRequest(context.OwnerPeerId, points));
        runtime.CooldownRemainingSeconds = stats.CooldownSeconds;
    }
}
