using System.Numerics;

namespace CoopSurvivors.Core.Movement;

/// <summary>Shared authority for movement constants and intent processing.</summary>
public static class PlayerMovementRules
{
    public const float ArenaHalfWidth = 1200f;
    public const float ArenaHalfHeight = 700f;

    public const float PlayerRadius = 24f;

    /// <summary>
    /// Caps input length at 1 so diagonal movement is no faster than cardinal.
    /// Inputs outside the unit circle use Vector2.Normalize.
    /// </summary>
    public static Vector2 NormalizeDirection(Vector2 direction) =>
        direction.LengthSquared() > 1f ? Vector2.Normalize(direction) : direction;

    /// <summary>
    /// A non-positive delta leaves the player in place but still clamps a position that is already
    /// outside the arena.
    /// </summary>
    public static Vector2 Step(
        Vector2 position,
        Vector2 direction,
        float deltaSeconds,
        float effectiveSpeed)
    {
        // This avoids moving backwards on a negative delta.
        if (deltaSeconds <= 0f)
        {
            return ClampToArena(position);
        }

        var normalized = NormalizeDirection(direction);
        // A negative speed would reverse the direction, so it is floored at zero.
        var speed = Math.Max(0f, effectiveSpeed);
        return ClampToArena(
            position + normalized * speed * deltaSeconds);
    }

    public static Vector2 ClampToArena(Vector2 position)
    {
        // The bounds are inset by the player radius so the player's whole body stays inside: X
        // ranges over ±1176 and Y over ±676.
        var safeHalfWidth = ArenaHalfWidth - PlayerRadius;
        var safeHalfHeight = ArenaHalfHeight - PlayerRadius;
        return new Vector2(
            Math.Clamp(position.X, -safeHalfWidth, safeHalfWidth),
            Math.Clamp(position.Y, -safeHalfHeight, safeHalfHeight));
    }
}
