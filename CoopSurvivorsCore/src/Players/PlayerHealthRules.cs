/*
 * Stateless player health math: circle-overlap contact, a deadline-based invulnerability check,
 * damage floored at zero, and rescaling current HP when max HP changes.
 */
using System.Numerics;

namespace CoopSurvivors.Core.Players;

/// <summary>Shared walker contact and player damage math.</summary>
public static class PlayerHealthRules
{
    public const int WalkerContactDamage = 10;
    public const double InvulnerabilitySeconds = 0.75;
    public const int MinimumHp = 0;

    public static bool IsContact(
        Vector2 playerPosition,
        float playerRadius,
        Vector2 enemyPosition,
        float enemyRadius)
    {
        // Negative radii count as zero.
        var combinedRadius = Math.Max(0f, playerRadius)
            + Math.Max(0f, enemyRadius);
        // Squared distances skip a square root; exactly touching circles count as contact.
        return Vector2.DistanceSquared(playerPosition, enemyPosition)
            <= combinedRadius * combinedRadius;
    }

    public static bool CanTakeDamage(
        double combatTimeSeconds,
        double invulnerableUntil) =>
        combatTimeSeconds >= invulnerableUntil;

    /// <summary>
    /// Negative HP or damage counts as zero, so damage never heals: 5 HP taking 12 damage gives 0.
    /// </summary>
    public static int ApplyDamage(int currentHp, int damage) =>
        Math.Max(0, Math.Max(0, currentHp) - Math.Max(0, damage));

    public static PlayerHealthAdjustment ApplyMaxHpChange(
        int currentHp,
        int oldMaxHp,
        int newMaxHp) =>
        ApplyMaxHpChange(currentHp, oldMaxHp, newMaxHp, PlayerLifeState.Alive);

    public static PlayerHealthAdjustment ApplyMaxHpChange(
        int currentHp,
        int oldMaxHp,
        int newMaxHp,
        PlayerLifeState lifeState)
    {
        var oldMax = Math.Max(1, oldMaxHp);
        var newMax = Math.Max(1, newMaxHp);
        // Downed players stay at 0 HP and only take the new max.
        if (lifeState == PlayerLifeState.Downed)
        {
            return new PlayerHealthAdjustment(0, newMax);
        }

        var clampedCurrent = Math.Clamp(currentHp, 1, oldMax);
        var increase = Math.Max(0, newMax - oldMax);
        // Only a rise in max adds HP: 80 of 100 raised to 120 gives 100, while 90 of 100 cut to 80
        // gives 80.
        var adjusted = Math.Clamp(clampedCurrent + increase, 1, newMax);
        return new PlayerHealthAdjustment(adjusted, newMax);
    }
}
