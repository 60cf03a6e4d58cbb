/*
 * Decides whether a pause request takes effect: only in local solo mode, with exactly one
 * connected player, and from a registered sender.
 */
namespace CoopSurvivors.Core.Runtime;

public static class LocalSoloPauseRules
{
    public static bool TryApply(
        bool currentPaused,
        bool requestedPaused,
        bool localSoloMode,
        int connectedPlayerCount,
        bool senderRegistered,
        out bool nextPaused)
    {
        if (!localSoloMode
            || connectedPlayerCount != 1
            || !senderRegistered)
        {
            // Rejected requests keep the current state.
            nextPaused = currentPaused;
            return false;
        }

        nextPaused = requestedPaused;
        return true;
    }
}
