/*
 * Keeps one session per peer id: Register adds one with no profile, TryAuthenticate binds a
 * profile once, and Remove frees the id.
 */
namespace CoopSurvivors.Core.Sessions;

/// <summary>Tracks player sessions by peer id and their authentication state.</summary>
public sealed class PlayerSessionRegistry
{
    private readonly Dictionary<long, PlayerSession> _sessions = new();

    public int Count => _sessions.Count;

    public PlayerSession Register(long peerId)
    {
        if (_sessions.ContainsKey(peerId))
        {
            throw new InvalidOperationException($"Peer {peerId} already has an active session.");
        }

        var session = new PlayerSession(peerId, Guid.NewGuid(), null);
        _sessions.Add(peerId, session);
        return session;
    }

    public bool TryAuthenticate(
        long peerId,
        Guid gameProfileId,
        out PlayerSession? session)
    {
        session = null;
        // Fails for unknown peers and for sessions already authenticated, so a profile binds only
        // once.
        if (!_sessions.TryGetValue(peerId, out var pending) || pending.IsAuthenticated)
        {
            return false;
        }

        // A profile already bound to another peer is refused, so one profile cannot be in two
        // sessions.
        if (_sessions.Values.Any(existing =>
                existing.PeerId != peerId
                && existing.GameProfileId == gameProfileId))
        {
            return false;
        }

        // The session is replaced with a copy, not edited in place, so references taken earlier
        // keep the old profile.
        session = pending with
        {
            GameProfileId = gameProfileId
        };
        _sessions[peerId] = session;
        return true;
    }

    public bool Remove(long peerId) => _sessions.Remove(peerId);

    public bool TryGet(long peerId, out PlayerSession? session) =>
        _sessions.TryGetValue(peerId, out session);
}
