/*
 * Immutable value carrying a player's current and maximum hit points.
 */
namespace CoopSurvivors.Core.Players;

public readonly record struct PlayerHealthAdjustment(int CurrentHp, int MaxHp);
