/*
 * Records a player's weapons and passives with their levels against a fixed set of definitions.
 * Each kind is capped at six slots, and each item at its definition's MaxLevel. Levels live in one
 * map, while two ordered lists keep acquisition order for snapshots. The constructor validates any
 * initial items. CanAcquire gates both offer generation and TryAcquire, so offers and purchases
 * follow the same rules.
 */
namespace CoopSurvivors.Core.Items;

public sealed class PlayerBuild
{
    public const int MaxWeaponSlots = 6;
    public const int MaxPassiveSlots = 6;

    private readonly IReadOnlyList<ItemDefinition> _definitions;
    private readonly Dictionary<ItemId, ItemDefinition> _definitionsById;
    /// <summary>
    /// Invariant: every id in either list has an entry in _levels, and every leveled id sits in
    /// exactly one list. ToSnapshot indexes _levels directly and relies on this.
    /// </summary>
    private readonly List<ItemId> _weapons = new();
    private readonly List<ItemId> _passives = new();
    private readonly Dictionary<ItemId, int> _levels = new();

    public PlayerBuild(
        IReadOnlyList<ItemDefinition> definitions,
        IEnumerable<BuildItemState>? initialItems = null)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        var definitionsCopy = definitions.ToArray();
        // Duplicate ids are rejected here with a clear message, before ToDictionary would fail
        // less clearly.
        if (definitionsCopy.Select(item => item.Id).Distinct().Count() != definitionsCopy.Length)
        {
            throw new ArgumentException("Item definitions must have unique ids.", nameof(definitions));
        }

        _definitions = Array.AsReadOnly(definitionsCopy);
        _definitionsById = definitionsCopy.ToDictionary(item => item.Id);

        // A null initialItems yields an empty build.
        if (initialItems is null)
        {
            return;
        }

        foreach (var item in initialItems)
        {
            AddInitialItem(item);
        }
    }

    /// <summary>
    /// The starter build uses the full catalog and begins with Fireball at level 1.
    /// </summary>
    public static PlayerBuild CreateStarter() =>
        new(
            ItemCatalog.All,
            new[] { new BuildItemState(ItemId.Fireball, 1) });

    public IReadOnlyList<ItemDefinition> Definitions => _definitions;
    public int WeaponCount => _weapons.Count;
    public int PassiveCount => _passives.Count;

    public int GetLevel(ItemId id) =>
        _levels.TryGetValue(id, out var level) ? level : 0;

    public bool CanAcquire(ItemId id)
    {
        if (!_definitionsById.TryGetValue(id, out var definition))
        {
            return false;
        }

        // An owned item can be upgraded until its MaxLevel even when all slots are full, because
        // slots only block new items. For example, with six weapons including Fireball at level 2
        // and a MaxLevel of 5, Fireball can still be acquired.
        if (_levels.TryGetValue(id, out var currentLevel))
        {
            return currentLevel < definition.MaxLevel;
        }

        // A new item needs a free slot of its own kind. An unrecognized ItemType is never
        // acquirable.
        return definition.Type switch
        {
            ItemType.Weapon => WeaponCount < MaxWeaponSlots,
            ItemType.Passive => PassiveCount < MaxPassiveSlots,
            _ => false,
        };
    }

    public bool TryAcquire(ItemId id)
    {
        // CanAcquire has already shown the id exists; the second lookup only fetches the
        // definition.
        if (!CanAcquire(id) || !_definitionsById.TryGetValue(id, out var definition))
        {
            return false;
        }

        if (_levels.TryGetValue(id, out var currentLevel))
        {
            _levels[id] = currentLevel + 1;
            return true;
        }

        _levels[id] = 1;
        // New items are appended, so snapshot order matches acquisition order.
        GetOrderedList(definition.Type).Add(id);
        return true;
    }

    public PlayerBuildSnapshot ToSnapshot() =>
        new(
            _weapons.Select(id => new BuildItemState(id, _levels[id])).ToArray(),
            _passives.Select(id => new BuildItemState(id, _levels[id])).ToArray());

    private void AddInitialItem(BuildItemState item)
    {
        if (!_definitionsById.TryGetValue(item.ItemId, out var definition))
        {
            throw new ArgumentException($"Initial item {item.ItemId} is not present in the catalog.");
        }

        // Initial levels must lie between 1 and MaxLevel, inclusive.
        if (item.Level < 1 || item.Level > definition.MaxLevel)
        {
            throw new ArgumentOutOfRangeException(
                nameof(item),
                $"Initial level for {item.ItemId} must be between 1 and {definition.MaxLevel}.");
        }

        if (_levels.ContainsKey(item.ItemId))
        {
            throw new ArgumentException($"Initial item {item.ItemId} is duplicated.");
        }

        // For a type other than Weapon or Passive, GetOrderedList throws before the slot check
        // runs.
        var list = GetOrderedList(definition.Type);
        var slotLimit = definition.Type == ItemType.Weapon ? MaxWeaponSlots : MaxPassiveSlots;
        if (list.Count >= slotLimit)
        {
            throw new ArgumentException($"Initial build exceeds the {definition.Type} slot limit.");
        }

        _levels[item.ItemId] = item.Level;
        list.Add(item.ItemId);
    }

    /// <summary>
    /// This is the single mapping from item type to ordered list, shared by acquisition and initial
    /// setup.
    /// </summary>
    private List<ItemId> GetOrderedList(ItemType type) => type switch
    {
        ItemType.Weapon => _weapons,
        ItemType.Passive => _passives,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };
}
