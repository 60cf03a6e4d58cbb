/*
 * Immutable records for an item's definition and a snapshot of a player's weapon and passive
 * levels, with a lookup of one item's level.
 */
namespace CoopSurvivors.Core.Items;

public sealed record ItemDefinition(
    ItemId Id,
    ItemType Type,
    string DisplayName,
    string Description,
    int MaxLevel,
    string LevelEffectText);

public sealed record PlayerBuildSnapshot(
    IReadOnlyList<BuildItemState> Weapons,
    IReadOnlyList<BuildItemState> Passives)
{
    /// <summary>
    /// Weapons are searched before passives, so an id in both lists returns the weapon's level; an
    /// id in neither returns 0.
    /// </summary>
    public int GetLevel(ItemId id)
    {
        foreach (BuildItemState weapon in Weapons)
        {
            if (weapon.ItemId == id)
            {
                return weapon.Level;
            }
        }

        foreach (BuildItemState passive in Passives)
        {
            if (passive.ItemId == id)
            {
                return passive.Level;
            }
        }

        return 0;
    }
}
