/*
 * Names the two match states here: still playing or defeat.
 */
namespace CoopSurvivors.Core.Sessions;

public enum MatchState
{
    Playing,
    Defeat
}
