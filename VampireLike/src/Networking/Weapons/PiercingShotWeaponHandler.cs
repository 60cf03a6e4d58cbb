/*
 * Server update for the piercing shot weapon, which passes all firing to the shared projectile
 * routine with this weapon's id and stats calculator.
 */
using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

internal sealed class PiercingShotWeaponHandler : IServerWeaponHandler
{
    public ItemId WeaponId => ItemId.PiercingShot;

    public void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds) =>
        ProjectileWeaponFiring.Update(context, runtime, deltaSeconds, ItemId.PiercingShot, WeaponStatsCalculator.CalculatePiercingShot);
}
