/*
 * A connected peer's session, which counts as authenticated once it has a game profile id.
 */
namespace CoopSurvivors.Core.Sessions;

public sealed record PlayerSession(long PeerId, Guid ConnectionId, Guid? GameProfileId)
{
    public bool IsAuthenticated => GameProfileId.HasValue;
}
