using System.Numerics;
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// Holy aura: damages every enemy inside its radius once per tick interval. Its slow is applied by
/// the bridge's enemy movement, not here.
/// </summary>
internal sealed class HolyAuraWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.HolyAura;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds)
    {
        var stats = WeaponStatsCalculator.CalculateHolyAura(context.Build);
        var level = context.Build.GetLevel(ItemId.HolyAura);
        // The aura's state goes out only when its level changes, so peers get one message per
        // upgrade instead of one per tick.
        if (runtime.LastReplicatedLevel != level)
        {
            context.EmitAuraState(new AuraStateRequest(context.OwnerPeerId, stats.Radius, true));
            runtime.LastReplicatedLevel = level;
        }

        runtime.CooldownRemainingSeconds -= deltaSeconds;
        if (runtime.CooldownRemainingSeconds > 0f)
        {
            return;
        }

        var radiusSquared = stats.Radius * stats.Radius;
        foreach (var (enemyId, enemyPosition) in context.EnemyPositions)
        {
            if (Vector2.DistanceSquared(context.OwnerPosition, enemyPosition) <= radiusSquared)
            {
                context.DamageEnemy(enemyId, stats.Damage);
            }
        }

        runtime.CooldownRemainingSeconds = stats.TickIntervalSeconds;
    }
}
