/*
 * Tracks the client side of a remote authentication handshake as a strict state machine: Begin
 * stores the ticket, TransportConnected hands it back once a positive peer id exists, and the
 * server's accept or reject, or a timeout, ends it. Each transition checks the expected phase and
 * throws InvalidOperationException otherwise, so calls must follow that order. Reset returns to
 * Idle from any phase and is the only way out of Authenticated or Failed.
 */
using System;

namespace VampireLike.Client.Shell;

/// <summary>
/// Ensures the remote ticket is only written after the transport peer exists.
/// </summary>
public sealed class RemoteAuthHandshake
{
    public const int MaxTicketLength = 256;

    public RemoteAuthHandshakePhase Phase { get; private set; } = RemoteAuthHandshakePhase.Idle;
    public string? PendingTicket { get; private set; }
    public long? PeerId { get; private set; }
    public bool IsAuthenticated => Phase == RemoteAuthHandshakePhase.Authenticated;

    public void Begin(string ticket)
    {
        // Blank, whitespace-only and over-256-character tickets are rejected before the phase
        // check, so such calls throw ArgumentException even when made out of order.
        if (string.IsNullOrWhiteSpace(ticket))
            throw new ArgumentException("A remote authentication ticket is required.", nameof(ticket));
        if (ticket.Length > MaxTicketLength)
            throw new ArgumentException("The remote authentication ticket is too long.", nameof(ticket));
        RequirePhase(RemoteAuthHandshakePhase.Idle);
        PendingTicket = ticket;
        PeerId = null;
        Phase = RemoteAuthHandshakePhase.AwaitingTransport;
    }

    public string TransportConnected(long peerId)
    {
        RequirePhase(RemoteAuthHandshakePhase.AwaitingTransport);
        if (peerId <= 0) throw new ArgumentOutOfRangeException(nameof(peerId));
        // The ticket is handed out once and then cleared, so a later failure or reset leaves no
        // copy in this object.
        var ticket = PendingTicket ?? throw new InvalidOperationException("Remote authentication ticket is missing.");
        PendingTicket = null;
        PeerId = peerId;
        Phase = RemoteAuthHandshakePhase.AwaitingServerAuthentication;
        return ticket;
    }

    public void AuthenticationAccepted()
    {
        RequirePhase(RemoteAuthHandshakePhase.AwaitingServerAuthentication);
        if (PeerId is null) throw new InvalidOperationException("Remote peer is missing from the authentication handshake.");
        PendingTicket = null;
        Phase = RemoteAuthHandshakePhase.Authenticated;
    }

    public void AuthenticationRejected() { RequirePhase(RemoteAuthHandshakePhase.AwaitingServerAuthentication); Fail(); }
    public void Timeout() { RequirePhase(RemoteAuthHandshakePhase.AwaitingServerAuthentication); Fail(); }

    public void Reset()
    {
        PendingTicket = null;
        PeerId = null;
        Phase = RemoteAuthHandshakePhase.Idle;
    }

    /// <summary>
    /// Failed keeps no ticket or peer id, and Begin needs Reset first because it requires Idle.
    /// </summary>
    private void Fail()
    {
        PendingTicket = null;
        PeerId = null;
        Phase = RemoteAuthHandshakePhase.Failed;
    }

    private void RequirePhase(RemoteAuthHandshakePhase required)
    {
        if (Phase != required) throw new InvalidOperationException(
            $"Invalid remote authentication transition while in {Phase}; expected {required}.");
    }
}

/// <summary>
/// Steps of the remote handshake: the ticket waits for the transport, then for the server's answer.
/// </summary>
public enum RemoteAuthHandshakePhase
{
    Idle,
    AwaitingTransport,
    AwaitingServerAuthentication,
    Authenticated,
    Failed
}
