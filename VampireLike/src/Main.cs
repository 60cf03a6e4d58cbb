using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CoopSurvivors.Core.Runtime;
using CoopSurvivors.Core.Sessions;
using Godot;
using VampireLike.Client.Auth;
using VampireLike.Client.Shell;
using VampireLike.Networking;
using VampireLike.Shared;

namespace VampireLike;

/// <summary>
/// The main scene's root and the program's start: with --server among the game's arguments it runs
/// the headless game server, otherwise the client shell. Both sides keep the bridge at the same
/// node path, so their RPCs meet.
/// </summary>
public partial class Main : Node
{
    public const int DefaultPort = 7777;

    private readonly GameNetworkBridge _bridge = new() { Name = nameof(GameNetworkBridge) };
    private readonly PlayerSessionRegistry _sessions = new();
    private HttpClient? _authHttpClient;
    private GameAuthApiClient? _authApi;
    private bool _localSolo;

    public override void _Ready()
    {
        AddChild(_bridge);
        var args = OS.GetCmdlineUserArgs();
        if (args.Contains("--server"))
        {
            StartServer(args);
            return;
        }

        var shell = new ClientShell { Name = nameof(ClientShell) };
        shell.ConfigureNetworkBridge(_bridge);
        AddChild(shell);
    }

    public override void _ExitTree()
    {
        _authHttpClient?.Dispose();
        (Multiplayer.MultiplayerPeer as ENetMultiplayerPeer)?.Close();
    }

    private void StartServer(string[] args)
    {
        if (!ServerRuntimeOptions.TryParse(args, DefaultPort, out var options, out var error))
        {
            GD.PushError(error);
            GetTree().Quit(1);
            return;
        }

        _localSolo = options.LocalSolo;
        if (!_localSolo)
        {
            // Hosted players are admitted only with a ticket the account service vouches for.
            _authHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            _authApi = new GameAuthApiClient(_authHttpClient, GameAuthApiConfig.Load());
            _bridge.RemoteAuthTicketSubmitted += OnRemoteAuthTicketSubmitted;
        }

        var peer = new ENetMultiplayerPeer();
        var result = peer.CreateServer(options.Port, options.MaxClients);
        if (result != Error.Ok)
        {
            GD.PushError($"Could not start the server on port {options.Port}: {result}.");
            GetTree().Quit(1);
            return;
        }

        Multiplayer.MultiplayerPeer = peer;
        Multiplayer.PeerConnected += OnPeerConnected;
        Multiplayer.PeerDisconnected += OnPeerDisconnected;
        _bridge.ConfigureServer(false, _localSolo);
        GD.Print($"Server listening on port {options.Port} ({(_localSolo ? "local solo" : "hosted")}, up to {options.MaxClients} players).");
    }

    private void OnPeerConnected(long peerId)
    {
        GD.Print($"Peer {peerId} connected.");
        if (_localSolo)
        {
            _bridge.AddServerPlayer(peerId);
            return;
        }

        _sessions.Register(peerId);
    }

    private void OnPeerDisconnected(long peerId)
    {
        GD.Print($"Peer {peerId} disconnected.");
        _sessions.Remove(peerId);
        _bridge.RemoveServerPlayer(peerId);
        // A solo player who leaves while paused must not leave the next one a frozen world.
        _bridge.ResetLocalSoloPause();
    }

    private async void OnRemoteAuthTicketSubmitted(long peerId, string ticket)
    {
        Guid? gameProfileId;
        try
        {
            gameProfileId = await _authApi!.VerifyMultiplayerTicketAsync(ticket, CancellationToken.None);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            GD.PushWarning($"Ticket check for peer {peerId} failed: {exception.Message}");
            gameProfileId = null;
        }

        // The peer may have left while the service answered; only a registered peer is admitted.
        if (gameProfileId is { } profile && _sessions.TryAuthenticate(peerId, profile, out _))
        {
            _bridge.SendRemoteAuthenticationResult(peerId, true, "ACCOUNT_SIGNED_IN");
            _bridge.AddServerPlayer(peerId);
            // The newcomer also needs the auras and blades of the players already in the arena.
            _bridge.ResyncPersistentWeaponStates();
            GD.Print($"Peer {peerId} admitted as game profile {profile}.");
            return;
        }

        _bridge.SendRemoteAuthenticationResult(peerId, false, "ERROR_ACCOUNT_SESSION");
        GD.Print($"Peer {peerId} refused: its ticket was not accepted.");
    }
}
