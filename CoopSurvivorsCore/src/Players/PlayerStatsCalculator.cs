/*
 * Derives one player's move speed and max HP from item levels in either a build or its snapshot;
 * both overload pairs read the same item and share one formula, so they agree.
 */
using CoopSurvivors.Core.Items;

namespace CoopSurvivors.Core.Players;

/// <summary>Per-player derived stats (not team-wide).</summary>
public static class PlayerStatsCalculator
{
    public const float BaseMoveSpeed = 320f;
    public const float MoveSpeedPerLevelFraction = 0.05f;
    public const int BaseMaxHp = 100;
    public const int MaxHpPerLevel = 20;

    public static float GetMoveSpeed(PlayerBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return GetMoveSpeedForLevel(build.GetLevel(ItemId.MoveSpeed));
    }

    public static float GetMoveSpeed(PlayerBuildSnapshot build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return GetMoveSpeedForLevel(build.GetLevel(ItemId.MoveSpeed));
    }

    public static int GetMaxHp(PlayerBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return GetMaxHpForLevel(build.GetLevel(ItemId.MaxHp));
    }

    public static int GetMaxHp(PlayerBuildSnapshot build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return GetMaxHpForLevel(build.GetLevel(ItemId.MaxHp));
    }

    /// <summary>
    /// Levels clamp to 0–5, so speed runs from 320 to 400; level 3 gives 320 × 1.15 = 368.
    /// </summary>
    private static float GetMoveSpeedForLevel(int level) =>
        BaseMoveSpeed * (1f + MoveSpeedPerLevelFraction * Math.Clamp(level, 0, 5));

    /// <summary>
    /// Adds 20 HP per clamped level: level 2 gives 140, and level 9 caps at 200.
    /// </summary>
    private static int GetMaxHpForLevel(int level) =>
        BaseMaxHp + (MaxHpPerLevel * Math.Clamp(level, 0, 5));

}
