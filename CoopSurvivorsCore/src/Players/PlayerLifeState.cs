/*
 * Names the two life states a player can be in: alive or downed.
 */
namespace CoopSurvivors.Core.Players;

public enum PlayerLifeState
{
    Alive,
    Downed
}
