/*
 * Decides when a co-op match is lost from player counts, with negative counts clamped to zero
 * first.
 */
namespace CoopSurvivors.Core.Sessions;

using System;

public static class MatchLifecycleRules
{
    /// <summary>True when this confirmed hit is fatal for the remaining party.</summary>
    public static bool ShouldDefeatOnFatalHit(int connectedPlayerCount, int otherAlivePlayerCount)
    {
        var connected = Math.Max(0, connectedPlayerCount);
        var otherAlive = Math.Max(0, otherAlivePlayerCount);
        // Either a lone connected player or no other player still alive makes the hit a defeat.
        return connected <= 1 || otherAlive == 0;
    }

    public static bool ShouldDefeatAfterDisconnect(int alivePlayerCount, int downedPlayerCount)
    {
        var alive = Math.Max(0, alivePlayerCount);
        var downed = Math.Max(0, downedPlayerCount);
        // Alive 0 with downed 2 is a defeat, but alive 0 with downed 0 is not.
        return alive == 0 && downed > 0;
    }
}
