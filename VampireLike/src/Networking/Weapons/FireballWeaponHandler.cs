using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// The starter weapon: each cooldown it shoots one fireball at the nearest enemy in range.
/// </summary>
internal sealed class FireballWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.Fireball;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds) =>
        ProjectileWeaponFiring.Update(context, runtime, deltaSeconds, ItemId.Fireball, WeaponStatsCalculator.CalculateFireball);
}
