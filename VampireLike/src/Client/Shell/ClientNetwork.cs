using System;
using Godot;

namespace VampireLike.Client.Shell;

/// <summary>
/// Owns the client's ENet peer on the tree's multiplayer API and reports its connection events.
/// </summary>
public partial class ClientNetwork : Node
{
    private ENetMultiplayerPeer? _peer;

    public event Action<long>? Connected;
    public event Action? ConnectionFailed;
    public event Action? Disconnected;

    public bool HasActivePeer => _peer is not null;

    public override void _Ready()
    {
        Multiplayer.ConnectedToServer += OnConnectedToServer;
        Multiplayer.ConnectionFailed += OnConnectionFailed;
        Multiplayer.ServerDisconnected += OnServerDisconnected;
    }

    public override void _ExitTree()
    {
        Multiplayer.ConnectedToServer -= OnConnectedToServer;
        Multiplayer.ConnectionFailed -= OnConnectionFailed;
        Multiplayer.ServerDisconnected -= OnServerDisconnected;
        DisconnectFromServer();
    }

    /// <summary>
    /// Any earlier peer is closed first, so only one connection attempt is ever open.
    /// </summary>
    public Error ConnectToServer(string host, int port)
    {
        DisconnectFromServer();
        var peer = new ENetMultiplayerPeer();
        var error = peer.CreateClient(host, port);
        if (error != Error.Ok)
        {
            return error;
        }

        _peer = peer;
        Multiplayer.MultiplayerPeer = peer;
        return Error.Ok;
    }

    public void DisconnectFromServer()
    {
        if (_peer is null)
        {
            return;
        }

        _peer.Close();
        // Only the peer this node set is cleared from the shared multiplayer API.
        if (Multiplayer.MultiplayerPeer == _peer)
        {
            Multiplayer.MultiplayerPeer = null;
        }

        _peer = null;
    }

    private void OnConnectedToServer() => Connected?.Invoke(Multiplayer.GetUniqueId());

    private void OnConnectionFailed()
    {
        DisconnectFromServer();
        ConnectionFailed?.Invoke();
    }

    private void OnServerDisconnected()
    {
        DisconnectFromServer();
        Disconnected?.Invoke();
    }
}
