/*
 * Runs the server and its clients in separate SceneTrees inside one process, connected over
 * loopback. RunUntil steps all of them together until the awaited network event arrives. The cases
 * cover a server start with a bad port, a local solo server with a single client, and hosted
 * servers that check each peer's ticket with the shared account service. StartHostedServer sets
 * VAMPIRELIKE_AUTH_URL before starting the program. StartSessionClient finishes signing a client
 * in before returning it.
 */
using CoopSurvivors.Core.Shell;
using Godot;
using VampireLike.Client.Auth;
using VampireLike.Client.Shell;
using VampireLike.Networking;
using Xunit;

namespace CoopSurvivors.Tests;

public class NetworkTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public void Server_start_with_a_bad_port_quits_with_an_error_code()
    {
        // The bad port is rejected during the start itself, so no frames need to run before the
        // checks.
        var server = GameTestSupport.StartProgram("--server", "--port", "not-a-port");

        Assert.True(server.QuitRequested);
        Assert.Equal(1, server.ExitCode);
    }

    [Fact]
    public void Solo_server_and_client_meet_over_loopback_and_the_server_moves_the_player()
    {
        var port = GameTestSupport.FreePort();
        var server = GameTestSupport.StartProgram("--server", "--local-solo", "--port", port.ToString());
        var (client, bridge, network) = GameTestSupport.StartClient();
        long localPeer = 0;
        Vector2? position = null;
        var enemies = new HashSet<int>();
        network.Connected += peerId => localPeer = peerId;
        // Only the local peer's position is kept; updates for other peers leave it unchanged.
        bridge.PlayerStateReceived += (peerId, at, _) => position = peerId == localPeer ? at : position;
        bridge.EnemyStateReceived += (enemyId, _) => enemies.Add(enemyId);

        Assert.Equal(Error.Ok, network.ConnectToServer("127.0.0.1", port));
        // The wait needs both this client's first position and eight distinct enemies.
        GameTestSupport.RunUntil(() => position is not null && enemies.Count == 8, Timeout, server, client);
        Assert.Equal(new Vector2(-120, 0), position);

        // The wait below passes once the server has moved the player more than 60 units to the
        // right of its spawn at -120.
        bridge.SendInput(new Vector2(1, 0), 1);
        GameTestSupport.RunUntil(() => position!.Value.X > -60, Timeout, server, client);

        // The solo player's pause stops the server's simulation, though the input still holds.
        bridge.SendLocalSoloPause(true);
        // The server's bridge stops physics processing once the pause arrives, which shows the
        // simulation has halted.
        GameTestSupport.RunUntil(() => server.Root.GetNode<GameNetworkBridge>("Main/GameNetworkBridge").IsPhysicsProcessing() == false, Timeout, server, client);
        // After 0.2 s for updates already in flight, the recorded position must not change over
        // the next 0.5 s.
        var settled = DateTime.UtcNow.AddSeconds(0.2);
        GameTestSupport.RunUntil(() => DateTime.UtcNow > settled, Timeout, server, client);
        var pausedAt = position;
        var until = DateTime.UtcNow.AddSeconds(0.5);
        GameTestSupport.RunUntil(() => DateTime.UtcNow > until, Timeout, server, client);
        Assert.Equal(pausedAt, position);

        // Local solo admits one player: a second client is refused.
        var (second, _, secondNetwork) = GameTestSupport.StartClient();
        var refused = false;
        secondNetwork.ConnectionFailed += () => refused = true;
        secondNetwork.ConnectToServer("127.0.0.1", port);
        // The refusal shows up on the second client as ConnectionFailed.
        GameTestSupport.RunUntil(() => refused, Timeout, server, second);

        server.Finish();
        var disconnected = false;
        network.Disconnected += () => disconnected = true;
        GameTestSupport.RunUntil(() => disconnected, Timeout, client);
    }

    [Fact]
    public void Hosted_server_admits_ticketed_players_who_see_each_other_leave_and_the_server_go()
    {
        var server = StartHostedServer(out var endpoint);
        var first = StartSessionClient(GameTestSupport.SignIn(GameTestSupport.AuthService));
        var second = StartSessionClient(GameTestSupport.SignIn(GameTestSupport.AuthService));
        long firstPeer = 0;
        long secondPeer = 0;
        var seenBySecond = new HashSet<long>();
        long removedOnSecond = 0;
        // Peer ids are known only once each session starts, so the waits compare against values
        // these handlers fill in.
        first.Session.SessionStarted += (peerId, _) => firstPeer = peerId;
        second.Session.SessionStarted += (peerId, _) => secondPeer = peerId;
        second.Bridge.PlayerStateReceived += (peerId, _, _) => seenBySecond.Add(peerId);
        second.Bridge.PlayerRemoved += peerId => removedOnSecond = peerId;

        // One client joins through Online and the other through Direct, both to the same endpoint.
        first.Session.StartRemote(ConnectionOrigin.Online, endpoint);
        second.Session.StartRemote(ConnectionOrigin.Direct, endpoint);
        GameTestSupport.RunUntil(() => seenBySecond.Contains(firstPeer) && seenBySecond.Contains(secondPeer), Timeout, server, first.Tree, second.Tree);

        // The server drops the leaving player, and the second client sees this as PlayerRemoved
        // carrying the first peer's id.
        first.Session.LeaveSession(new LocalServerProcess());
        GameTestSupport.RunUntil(() => removedOnSecond == firstPeer, Timeout, server, first.Tree, second.Tree);

        string? disconnectKey = null;
        second.Session.SessionDisconnected += key => disconnectKey = key;
        server.Finish();
        // The remaining client learns the server is gone through SessionDisconnected and is no
        // longer in game.
        GameTestSupport.RunUntil(() => disconnectKey is not null, Timeout, second.Tree);
        Assert.Equal("ERROR_SERVER_DISCONNECTED", disconnectKey);
        Assert.False(second.Session.IsInGame);
    }

    [Fact]
    public void Hosted_server_keeps_out_a_peer_whose_ticket_the_service_refuses()
    {
        var server = StartHostedServer(out var endpoint);
        var (client, bridge, network) = GameTestSupport.StartClient();
        (bool Accepted, string Key)? result = null;
        var admitted = false;
        // The bare bridge sends an invented ticket as soon as the connection opens, without a
        // session controller.
        network.Connected += _ => bridge.SendRemoteAuthTicket("not-a-ticket-the-service-issued");
        bridge.RemoteAuthenticationResultReceived += (accepted, key) => result = (accepted, key);
        bridge.PlayerStateReceived += (_, _, _) => admitted = true;

        network.ConnectToServer(endpoint.Host, endpoint.Port);
        GameTestSupport.RunUntil(() => result is not null, Timeout, server, client);
        // Half a second more of stepping gives any late player state time to arrive, so admitted
        // staying false means the peer was never let in.
        var until = DateTime.UtcNow.AddSeconds(0.5);
        GameTestSupport.RunUntil(() => DateTime.UtcNow > until, Timeout, server, client);

        Assert.Equal((false, "ERROR_ACCOUNT_SESSION"), result);
        Assert.False(admitted);
        server.Finish();
    }

    [Fact]
    public void Hosted_server_refuses_a_second_peer_with_the_same_game_profile()
    {
        var server = StartHostedServer(out var endpoint);
        var account = GameTestSupport.SignIn(GameTestSupport.AuthService);
        // Both clients share one signed-in account, so their tickets stand for the same game
        // profile.
        var first = StartSessionClient(account);
        var second = StartSessionClient(account);
        string? failure = null;
        second.Session.SessionFailed += (_, key) => failure = key;

        first.Session.StartRemote(ConnectionOrigin.Direct, endpoint);
        // The first client must be in game before the second tries, so the second peer is the one
        // counted as the duplicate.
        GameTestSupport.RunUntil(() => first.Session.IsInGame, Timeout, server, first.Tree);
        second.Session.StartRemote(ConnectionOrigin.Direct, endpoint);
        GameTestSupport.RunUntil(() => failure is not null, Timeout, server, first.Tree, second.Tree);

        Assert.Equal("ERROR_ACCOUNT_SESSION", failure);
        Assert.True(first.Session.IsInGame);
        server.Finish();
    }

    private static SceneTree StartHostedServer(out ConnectionEndpoint endpoint)
    {
        // The server program finds the account service through this variable.
        Environment.SetEnvironmentVariable("VAMPIRELIKE_AUTH_URL", GameTestSupport.AuthService.ToString());
        var port = GameTestSupport.FreePort();
        endpoint = new ConnectionEndpoint("127.0.0.1", port);
        return GameTestSupport.StartProgram("--server", "--port", port.ToString());
    }

    /// <summary>A client joined as ClientShell joins it: the bridge, the saved account, the session controller.</summary>
    private static (SceneTree Tree, GameSessionController Session, GameNetworkBridge Bridge) StartSessionClient(GameSessionRecord account)
    {
        // Each client gets its own session file holding the given account.
        var store = new GameSessionStore(Path.Combine(Path.GetTempPath(), $"game-session-{Guid.NewGuid():N}.json"));
        store.Save(account);
        var tree = new SceneTree();
        var main = new Node { Name = "Main" };
        var bridge = new GameNetworkBridge { Name = nameof(GameNetworkBridge) };
        var auth = new AccountAuthController { Name = nameof(AccountAuthController) };
        auth.Configure(new GameAuthApiClient(new HttpClient(), GameTestSupport.AuthService), store);
        var session = new GameSessionController { Name = nameof(GameSessionController) };
        session.ConfigureNetworkBridge(bridge);
        session.ConfigureGameSessionProvider(auth);
        main.AddChild(bridge);
        main.AddChild(auth);
        main.AddChild(session);
        tree.Root.AddChild(main);
        auth.StartAuthentication();
        // Waiting for sign-in here lets callers start a session right away.
        GameTestSupport.RunUntil(() => auth.CurrentViewState?.StatusKey == "ACCOUNT_SIGNED_IN", Timeout, tree);
        return (tree, session, bridge);
    }
}
