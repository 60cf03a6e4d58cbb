/*
 * Immutable value giving the team's level, its current XP and whether a level-up happened.
 */
namespace CoopSurvivors.Core.Progression;

public readonly record struct TeamProgressionResult(int Level, int CurrentXp, bool LeveledUp);
