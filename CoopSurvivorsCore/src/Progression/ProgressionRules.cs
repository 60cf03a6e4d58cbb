/*
 * Team XP curve: each level needs two more XP than the last, and one ApplyXp call raises the level
 * by at most one.
 */
namespace CoopSurvivors.Core.Progression;

public static class ProgressionRules
{
    public const int XpPerWalker = 1;
    public const float XpPickupRadius = 52f;

    public static int RequiredXpForLevel(int level)
    {
        var currentLevel = Math.Max(1, level);
        // Level 1 needs 3 XP, and level 4 needs 9.
        return 3 + ((currentLevel - 1) * 2);
    }

    public static TeamProgressionResult ApplyXp(
        int level,
        int currentXp,
        int gainedXp)
    {
        var currentLevel = Math.Max(1, level);
        var available = Math.Max(0, currentXp) + Math.Max(0, gainedXp);
        var required = RequiredXpForLevel(currentLevel);
        if (available < required)
        {
            return new TeamProgressionResult(currentLevel, available, false);
        }

        // Surplus carries over: level 1 with 2 XP gaining 4 reaches level 2 with 3 XP.
        return new TeamProgressionResult(
            currentLevel + 1,
            available - required,
            true);
    }
}
