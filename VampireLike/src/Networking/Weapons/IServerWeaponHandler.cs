using CoopSurvivors.Core.Combat.Weapons;
using CoopSurvivors.Core.Items;

namespace VampireLike.Networking.Weapons;

/// <summary>
/// One weapon's server-side behaviour, run each simulated tick for every living player who owns it.
/// </summary>
internal interface IServerWeaponHandler
{
    ItemId WeaponId { get; }

    void Update(ServerWeaponUpdateContext context, WeaponRuntimeState runtime, float deltaSeconds);
}
