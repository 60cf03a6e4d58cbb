/*
 * Immutable value that pairs an item id with an integer level.
 */
namespace CoopSurvivors.Core.Items;

public readonly record struct BuildItemState(ItemId ItemId, int Level);
