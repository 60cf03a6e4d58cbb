/*
 * Declares item identifiers, the weapon-or-passive item type, and a bounded random-number source
 * interface.
 */
namespace CoopSurvivors.Core.Items;

public interface IRandomSource
{
    int Next(int maxExclusive);
}

public enum ItemId
{
    None,
    Fireball,
    Might,
    Cooldown,
    ProjectileSpeed,
    Area,
    Whip,
    HolyAura,
    OrbitingBlades,
    Lightning,
    PiercingShot,
    MoveSpeed,
    MaxHp
}

public enum ItemType
{
    Weapon,
    Passive
}
