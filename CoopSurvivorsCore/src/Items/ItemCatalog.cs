/*
 * A fixed table of twelve item definitions, six weapons and six passives, built once when the type
 * is first used. It is exposed in declaration order through All and keyed by id through ById and
 * Get. The offer generator walks a build's definitions in order before shuffling. For the starter
 * build those definitions are this list, so reordering entries changes which offers a given seed
 * yields.
 */
namespace CoopSurvivors.Core.Items;

using System.Collections.ObjectModel;

public static class ItemCatalog
{
    /// <summary>
    /// Array.AsReadOnly wraps the array, so callers cannot modify the entries through All.
    /// </summary>
    private static readonly IReadOnlyList<ItemDefinition> Definitions = Array.AsReadOnly(
    [
        new ItemDefinition(ItemId.Fireball, ItemType.Weapon, "Fireball", "Automatically fires at the nearest enemy.", 5, "Base damage +1"),
        new ItemDefinition(ItemId.Whip, ItemType.Weapon, "Whip", "Sweeps a wide sector toward nearby threats.", 5, "Lv.3 adds an opposite follow-up swing"),
        new ItemDefinition(ItemId.HolyAura, ItemType.Weapon, "Holy Aura", "Damages nearby enemies around you.", 5, "Lv.3 adds slow; Lv.5 strengthens it"),
        new ItemDefinition(ItemId.OrbitingBlades, ItemType.Weapon, "Orbiting Blades", "Blades continuously orbit around you.", 5, "Lv.3 adds a second blade; Lv.5 adds a third"),
        new ItemDefinition(ItemId.Lightning, ItemType.Weapon, "Lightning", "Strikes enemies instantly and chains at higher levels.", 5, "Lv.3 chains to 2 targets; Lv.5 to 3"),
        new ItemDefinition(ItemId.PiercingShot, ItemType.Weapon, "Piercing Shot", "Fires a fast projectile through multiple enemies.", 5, "Lv.3 pierces 4 enemies; Lv.5 pierces 6"),
        new ItemDefinition(ItemId.Might, ItemType.Passive, "Might", "Increases all damage.", 5, "Damage +10%"),
        new ItemDefinition(ItemId.Cooldown, ItemType.Passive, "Cooldown", "Reduces attack cooldown.", 5, "Cooldown -8%"),
        new ItemDefinition(ItemId.ProjectileSpeed, ItemType.Passive, "Projectile Speed", "Increases projectile speed.", 5, "Projectile speed +10%"),
        new ItemDefinition(ItemId.Area, ItemType.Passive, "Area", "Increases attack size.", 5, "Attack size +10%"),
        new ItemDefinition(ItemId.MoveSpeed, ItemType.Passive, "Move Speed", "Increases player movement speed.", 5, "Move speed +5%"),
        new ItemDefinition(ItemId.MaxHp, ItemType.Passive, "Max HP", "Increases maximum health.", 5, "Max HP +20"),
    ]);

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Definitions. A duplicate
    /// Id in the list makes ToDictionary throw while the type initializes, and then no member of
    /// ItemCatalog can be used.
    /// </summary>
    private static readonly IReadOnlyDictionary<ItemId, ItemDefinition> DefinitionsById =
        new ReadOnlyDictionary<ItemId, ItemDefinition>(Definitions.ToDictionary(item => item.Id));

    /// <summary>
    /// Both properties return the same shared instances on every call, not fresh copies.
    /// </summary>
    public static IReadOnlyList<ItemDefinition> All => Definitions;
    public static IReadOnlyDictionary<ItemId, ItemDefinition> ById => DefinitionsById;

    /// <summary>
    /// An unknown id throws instead of returning null. Callers that need a soft lookup can use
    /// ById.TryGetValue.
    /// </summary>
    public static ItemDefinition Get(ItemId id) =>
        DefinitionsById.TryGetValue(id, out var definition)
            ? definition
            : throw new KeyNotFoundException($"Unknown item id: {id}.");
}
