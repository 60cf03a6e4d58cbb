/*
 * Runs one game session at a time for the client. A session is either Solo against a local server
 * process or Online/Direct against a remote server, and it drives the arena view, game controller,
 * network and HUD children built in _Ready. Each start call checks that nothing is active, bumps a
 * generation counter and launches an async step. Solo polls the local server by reconnecting on a
 * timer. Remote fetches a multiplayer ticket, connects, sends the ticket once the transport is up,
 * and waits under a timeout for the bridge's authentication result. Network and bridge callbacks
 * then move the attempt into gameplay or failure, and each async continuation compares its
 * captured generation so stale ones do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoopSurvivors.Core.Shell;
using Godot;
using VampireLike.Client.Auth;
using VampireLike.Client.Settings;
using VampireLike.Networking;

namespace VampireLike.Client.Shell
{
    public partial class GameSessionController : Node
    {
        /// <summary>
        /// Seconds allowed, after the ticket is sent on transport connect, for the server's
        /// authentication verdict before the attempt fails.
        /// </summary>
        private const double RemoteAuthenticationTimeoutSeconds = 10.0;

        /// <summary>
        /// Holds the ticket, peer id and phase of the remote handshake; reset at every attempt
        /// start, leave, failure and unexpected disconnect so no ticket carries over between
        /// attempts.
        /// </summary>
        private readonly RemoteAuthHandshake _remoteHandshake = new();
        /// <summary>
        /// Set only through ConfigureNetworkBridge before the node is ready; _Ready throws if it is
        /// still unset.
        /// </summary>
        private GameNetworkBridge _bridge = null!;
        /// <summary>
        /// These presentation and network fields are created in _Ready, so nothing may touch them
        /// before the node is ready.
        /// </summary>
        private ClientArenaView _gameView = null!;
        private ClientGameController _controller = null!;
        private ClientNetwork _network = null!;
        private CanvasLayer _gameplayLayer = null!;
        private GameplayHud _hud = null!;
        /// <summary>
        /// Held only while a Solo attempt or session runs and cleared on leave, failure and
        /// disconnect, so _ExitTree never stops the server of a finished session.
        /// </summary>
        private LocalServerProcess? _activeLocalServer;
        private EffectPresentationService _effects = null!;
        /// <summary>
        /// Optional; a remote attempt without it fails with ERROR_ACCOUNT_SESSION instead of
        /// throwing.
        /// </summary>
        private IGameSessionProvider _gameSessionProvider = null!;
        /// <summary>
        /// Bumped at each attempt start, leave, failure and unexpected disconnect. Async work
        /// captures it and stops on mismatch: a ticket request started at generation 3 is ignored
        /// once leaving raises it to 4.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// Set when this controller tears the connection down itself, so the Disconnected callback
        /// that follows is ignored rather than reported as a server drop.
        /// </summary>
        private bool _intentionalDisconnect;
        /// <summary>
        /// Lets only one failure be reported per attempt, since timeouts, transport errors and
        /// rejections can race each other.
        /// </summary>
        private bool _failureReported;

        public event Action<ConnectionOrigin>? Connecting;
        public event Action<long, ConnectionOrigin>? SessionStarted;
        public event Action<ConnectionOrigin, string>? SessionFailed;
        public event Action<string>? SessionDisconnected;

        public bool IsInGame { get; private set; }
        /// <summary>
        /// Set from BeginAttempt until the session ends; an origin with IsInGame false means still
        /// connecting.
        /// </summary>
        public ConnectionOrigin? CurrentOrigin { get; private set; }

        public void ConfigureNetworkBridge(GameNetworkBridge bridge)
        {
            ArgumentNullException.ThrowIfNull(bridge);
            // The bridge is handed to the controller and HUD in _Ready, so replacing it afterwards
            // would leave them on the old one.
            if (IsNodeReady())
            {
                throw new InvalidOperationException("GameNetworkBridge must be configured before GameSessionController enters the scene tree.");
            }

            _bridge = bridge;
        }

        public void ConfigureEffects(EffectPresentationService effects)
        {
            ArgumentNullException.ThrowIfNull(effects);
            _effects = effects;
            // Before ready the effects are only stored and applied when _Ready builds the view;
            // after ready the view exists and takes them directly.
            if (IsNodeReady())
            {
                _gameView.ConfigureEffects(effects);
            }
        }

        public void ConfigureGameSessionProvider(IGameSessionProvider provider)
        {
            ArgumentNullException.ThrowIfNull(provider);
            _gameSessionProvider = provider;
        }

        /// <summary>
        /// Builds the children in dependency order: the view first, then the controller that wraps
        /// it. The HUD is placed on canvas layer 10 so it draws above the arena.
        /// </summary>
        public override void _Ready()
        {
            if (_bridge == null)
            {
                throw new InvalidOperationException("GameNetworkBridge must be configured before GameSessionController is ready.");
            }

            _gameView = new ClientArenaView { Name = "ClientArenaView", Visible = false };
            AddChild(_gameView);
            if (_effects != null)
            {
                _gameView.ConfigureEffects(_effects);
            }
            _controller = new ClientGameController { Name = "ClientGameController" };
            _controller.Configure(_bridge, _gameView);
            AddChild(_controller);

            _network = new ClientNetwork { Name = "ClientNetwork" };
            AddChild(_network);

            _gameplayLayer = new CanvasLayer { Name = "GameplayLayer", Layer = 10 };
            AddChild(_gameplayLayer);
            _hud = new GameplayHud { Name = "GameplayHud", Visible = false };
            _hud.Configure(_bridge);
            _gameplayLayer.AddChild(_hud);

            // Subscribed only after every child exists, because the handlers use the view,
            // controller and HUD.
            _network.Connected += OnConnected;
            _network.ConnectionFailed += OnConnectionFailed;
            _network.Disconnected += OnServerDisconnected;
            _bridge.RemoteAuthenticationResultReceived += OnRemoteAuthenticationResultReceived;
        }

        public void StartRemote(ConnectionOrigin origin, ConnectionEndpoint endpoint)
        {
            // Solo is rejected here because it has no ticket handshake and goes through
            // StartLocalSolo.
            if (origin is not (ConnectionOrigin.Online or ConnectionOrigin.Direct))
            {
                throw new ArgumentOutOfRangeException(nameof(origin), origin, "Remote sessions must be Online or Direct.");
            }

            EnsureIdle();
            BeginAttempt(origin);
            // Captured after BeginAttempt bumps the counter, tying the async task to this attempt;
            // the task is discarded because it catches its own exceptions.
            int generation = _sessionGeneration;
            _ = StartRemoteWithTicketAsync(origin, endpoint, generation);
        }

        public void StartLocalSolo(LocalServerProcess localServer)
        {
            ArgumentNullException.ThrowIfNull(localServer);
            EnsureIdle();
            BeginAttempt(ConnectionOrigin.Solo);

            // Stored before Start so a failed start can still be stopped through FailConnection.
            _activeLocalServer = localServer;
            if (!localServer.Start())
            {
                FailConnection(ConnectionOrigin.Solo, "ERROR_SOLO_START", stopLocalServer: true);
                return;
            }

            int generation = _sessionGeneration;
            _ = RetryLocalSoloAsync(generation);
        }

        /// <summary>
        /// Ends whatever is active, in any state, and raises no event. The flag is set before
        /// disconnecting so the resulting Disconnected callback is ignored.
        /// </summary>
        public void LeaveSession(LocalServerProcess localServer)
        {
            ArgumentNullException.ThrowIfNull(localServer);
            ConnectionOrigin? previousOrigin = CurrentOrigin;
            _sessionGeneration++;
            _intentionalDisconnect = true;
            _remoteHandshake.Reset();
            StopGameplayPresentation();
            _network.DisconnectFromServer();
            // Only a Solo session runs on the passed server; remote sessions leave it untouched.
            if (previousOrigin == ConnectionOrigin.Solo)
            {
                localServer.Stop();
            }
            _activeLocalServer = null;
            CurrentOrigin = null;
            IsInGame = false;
            _failureReported = false;
        }

        public void SetPauseMenuOpen(bool open, bool freezePresentation)
        {
            // Ignored outside gameplay, where the controller has no running session to pause.
            if (!IsInGame || !CurrentOrigin.HasValue)
            {
                return;
            }

            _controller.SetPauseMenuOpen(open, freezePresentation);
        }

        public void SetAuthoritativeSoloPause(bool paused)
        {
            // Only the local Solo server is sent pause commands over the bridge.
            if (CurrentOrigin == ConnectionOrigin.Solo && IsInGame)
            {
                _bridge.SendLocalSoloPause(paused);
            }
        }

        public override void _ExitTree()
        {
            // Handlers are removed before disconnecting so teardown callbacks never reach them;
            // the null checks cover a node freed before _Ready ran.
            if (_network != null)
            {
                _network.Connected -= OnConnected;
                _network.ConnectionFailed -= OnConnectionFailed;
                _network.Disconnected -= OnServerDisconnected;
                _network.DisconnectFromServer();
            }
            if (_bridge != null)
            {
                _bridge.RemoteAuthenticationResultReceived -= OnRemoteAuthenticationResultReceived;
            }
            _remoteHandshake.Reset();
            _activeLocalServer?.Stop();
            _activeLocalServer = null;
        }

        /// <summary>
        /// Shared reset for both start paths; Connecting fires last so listeners see the new origin
        /// already set.
        /// </summary>
        private void BeginAttempt(ConnectionOrigin origin)
        {
            _sessionGeneration++;
            _intentionalDisconnect = false;
            _failureReported = false;
            _remoteHandshake.Reset();
            IsInGame = false;
            CurrentOrigin = origin;
            Connecting?.Invoke(origin);
        }

        private async Task StartRemoteWithTicketAsync(ConnectionOrigin origin, ConnectionEndpoint endpoint, int generation)
        {
            try
            {
                if (_gameSessionProvider == null)
                {
                    FailCurrentRemoteAttempt(origin, generation, "ERROR_ACCOUNT_SESSION");
                    return;
                }

                // No cancellation is passed, so a late response is discarded only by the
                // generation check that follows.
                MultiplayerTicketResponse response = await _gameSessionProvider.CreateMultiplayerTicketAsync(CancellationToken.None);
                // The player may have left, or a new attempt begun, while the ticket was being
                // fetched.
                if (!IsCurrentRemoteAttempt(origin, generation))
                {
                    return;
                }
                // Rejects blank tickets, tickets longer than the handshake allows, and a zero or
                // negative expiry.
                if (string.IsNullOrWhiteSpace(response.Ticket)
                    || response.Ticket.Length > RemoteAuthHandshake.MaxTicketLength
                    || response.ExpiresInSeconds <= 0)
                {
                    FailConnection(origin, "ERROR_ACCOUNT_SESSION", stopLocalServer: false);
                    return;
                }

                // The ticket is stored before connecting because OnConnected reads it back from
                // the handshake when the transport comes up.
                _remoteHandshake.Begin(response.Ticket);
                if (_network.ConnectToServer(endpoint.Host, endpoint.Port) != Error.Ok)
                {
                    FailConnection(origin, "ERROR_CONNECTION_FAILED", stopLocalServer: false);
                }
            }
            catch (OperationCanceledException)
            {
                // Both catch blocks go through FailCurrentRemoteAttempt, so an exception from a
                // stale attempt is dropped silently.
                FailCurrentRemoteAttempt(origin, generation, "ERROR_ACCOUNT_SESSION");
            }
            catch (Exception)
            {
                FailCurrentRemoteAttempt(origin, generation, "ERROR_ACCOUNT_SESSION");
            }
        }

        private async Task RetryLocalSoloAsync(int generation)
        {
            // Absolute deadline in milliseconds: starting at tick 2000 with a 5-second timeout
            // gives 7000.
            ulong deadline = Time.GetTicksMsec() + (ulong)(LocalServerProcess.StartupTimeoutSeconds * 1000);
            // Stops once the attempt ends, including when OnConnected enters gameplay or a failure
            // has been reported.
            while (IsCurrentSoloAttempt(generation))
            {
                LocalServerProcess? server = _activeLocalServer;
                // A server that has exited fails at once instead of waiting for the deadline.
                if (server == null || !server.IsRunning)
                {
                    FailConnection(ConnectionOrigin.Solo, "ERROR_SOLO_START", stopLocalServer: true);
                    return;
                }
                if (Time.GetTicksMsec() >= deadline)
                {
                    FailConnection(ConnectionOrigin.Solo, "ERROR_SOLO_START", stopLocalServer: true);
                    return;
                }

                // Drops any half-open peer before a fresh loopback attempt on the server's port;
                // the connect result is not checked because the loop simply retries after the
                // interval.
                _network.DisconnectFromServer();
                _network.ConnectToServer("127.0.0.1", server.Port);
                SceneTreeTimer timer = GetTree().CreateTimer(LocalServerProcess.RetryIntervalSeconds);
                await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);
            }
        }

        private bool IsCurrentSoloAttempt(int generation)
        {
            return generation == _sessionGeneration
                && CurrentOrigin == ConnectionOrigin.Solo
                && !IsInGame
                && !_failureReported;
        }

        /// <summary>
        /// Used by async continuations to tell whether their remote attempt is still the pending
        /// one.
        /// </summary>
        private bool IsCurrentRemoteAttempt(ConnectionOrigin origin, int generation)
        {
            return generation == _sessionGeneration
                && CurrentOrigin == origin
                && origin is ConnectionOrigin.Online or ConnectionOrigin.Direct
                && !IsInGame
                && !_failureReported;
        }

        private void OnConnected(long peerId)
        {
            // Ignores connections arriving after gameplay began, after a failure, or with no
            // attempt active.
            if (!CurrentOrigin.HasValue || IsInGame || _failureReported)
            {
                return;
            }
            ConnectionOrigin origin = CurrentOrigin.Value;
            if (origin == ConnectionOrigin.Solo)
            {
                EnterGameplay(peerId, origin);
                return;
            }

            try
            {
                // Records the peer id in the handshake and returns the ticket saved by Begin; any
                // throw fails the attempt.
                string ticket = _remoteHandshake.TransportConnected(peerId);
                _bridge.SendRemoteAuthTicket(ticket);
                int generation = _sessionGeneration;
                // Watcher bound to this generation; it does nothing if a verdict arrives first.
                _ = WatchRemoteAuthenticationTimeoutAsync(origin, generation);
            }
            catch (Exception)
            {
                FailConnection(origin, "ERROR_ACCOUNT_SESSION", stopLocalServer: false);
            }
        }

        private void OnRemoteAuthenticationResultReceived(bool accepted, string _)
        {
            // Drops results outside a remote attempt still waiting for authentication, such as a
            // duplicate, or a verdict arriving after the timeout already failed the attempt.
            if (!CurrentOrigin.HasValue
                || CurrentOrigin.Value is not (ConnectionOrigin.Online or ConnectionOrigin.Direct)
                || IsInGame
                || _failureReported
                || _remoteHandshake.Phase != RemoteAuthHandshakePhase.AwaitingServerAuthentication)
            {
                return;
            }

            ConnectionOrigin origin = CurrentOrigin.Value;
            if (!accepted)
            {
                _remoteHandshake.AuthenticationRejected();
                FailConnection(origin, "ERROR_ACCOUNT_SESSION", stopLocalServer: false);
                return;
            }

            _remoteHandshake.AuthenticationAccepted();
            // The peer id was recorded on transport connect; gameplay cannot start without it.
            if (!_remoteHandshake.PeerId.HasValue)
            {
                FailConnection(origin, "ERROR_ACCOUNT_SESSION", stopLocalServer: false);
                return;
            }
            EnterGameplay(_remoteHandshake.PeerId.Value, origin);
        }

        private async Task WatchRemoteAuthenticationTimeoutAsync(ConnectionOrigin origin, int generation)
        {
            SceneTreeTimer timer = GetTree().CreateTimer(RemoteAuthenticationTimeoutSeconds);
            await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);
            // The phase check also covers a verdict that arrived within the same generation before
            // the timer fired.
            if (!IsCurrentRemoteAttempt(origin, generation)
                || _remoteHandshake.Phase != RemoteAuthHandshakePhase.AwaitingServerAuthentication)
            {
                return;
            }

            _remoteHandshake.Timeout();
            FailConnection(origin, "ERROR_ACCOUNT_SESSION", stopLocalServer: false);
        }

        private void EnterGameplay(long peerId, ConnectionOrigin origin)
        {
            // Set first, so the solo retry loop and the remote guards stop treating the session as
            // a pending attempt.
            IsInGame = true;
            _gameView.SetActive(true);
            _hud.Begin(peerId);
            _hud.SetActive(true);
            _controller.Begin(peerId);
            SessionStarted?.Invoke(peerId, origin);
        }

        private void OnConnectionFailed()
        {
            if (!CurrentOrigin.HasValue || _failureReported || IsInGame)
            {
                return;
            }
            ConnectionOrigin origin = CurrentOrigin.Value;
            // Solo connect failures are left to RetryLocalSoloAsync, which keeps reconnecting
            // until its deadline or a server exit.
            if (origin == ConnectionOrigin.Solo)
            {
                return;
            }
            FailConnection(origin, "ERROR_CONNECTION_FAILED", stopLocalServer: false);
        }

        /// <summary>
        /// Handles a drop this controller did not cause. Before gameplay it is reported as a failed
        /// start; during gameplay it is reported as a disconnect. It resets the same state as
        /// FailConnection but raises its own event.
        /// </summary>
        private void OnServerDisconnected()
        {
            if (_intentionalDisconnect || !CurrentOrigin.HasValue)
            {
                return;
            }

            ConnectionOrigin origin = CurrentOrigin.Value;
            bool wasInGame = IsInGame;
            _sessionGeneration++;
            _remoteHandshake.Reset();
            StopGameplayPresentation();
            if (origin == ConnectionOrigin.Solo)
            {
                _activeLocalServer?.Stop();
            }
            _activeLocalServer = null;
            CurrentOrigin = null;
            IsInGame = false;
            _failureReported = false;
            if (wasInGame)
            {
                SessionDisconnected?.Invoke("ERROR_SERVER_DISCONNECTED");
            }
            else
            {
                SessionFailed?.Invoke(origin, origin == ConnectionOrigin.Solo ? "ERROR_SOLO_START" : "ERROR_CONNECTION_FAILED");
            }
        }

        private void FailCurrentRemoteAttempt(ConnectionOrigin origin, int generation, string translationKey)
        {
            if (IsCurrentRemoteAttempt(origin, generation))
            {
                FailConnection(origin, translationKey, stopLocalServer: false);
            }
        }

        /// <summary>
        /// Only the first failure for the current origin counts, so a timeout landing after a
        /// rejection returns here. The intentional flag is set before disconnecting so
        /// OnServerDisconnected does not report the drop a second time.
        /// </summary>
        private void FailConnection(ConnectionOrigin origin, string translationKey, bool stopLocalServer)
        {
            if (_failureReported || CurrentOrigin != origin)
            {
                return;
            }

            _failureReported = true;
            _sessionGeneration++;
            _intentionalDisconnect = true;
            _remoteHandshake.Reset();
            StopGameplayPresentation();
            _network.DisconnectFromServer();
            if (stopLocalServer)
            {
                _activeLocalServer?.Stop();
            }
            // Cleared even when the server is not stopped; every Solo call shown passes
            // stopLocalServer as true.
            _activeLocalServer = null;
            CurrentOrigin = null;
            IsInGame = false;
            SessionFailed?.Invoke(origin, translationKey);
        }

        private void StopGameplayPresentation()
        {
            // Called on every teardown path, even when gameplay never started.
            _controller.Stop();
            _gameView.SetActive(false);
            _hud.SetActive(false);
        }

        private void EnsureIdle()
        {
            // The active-peer check blocks a new start while a transport is still open, even after
            // state was cleared.
            if (CurrentOrigin.HasValue || IsInGame || _network.HasActivePeer)
            {
                throw new InvalidOperationException("A game session or connection attempt is already active.");
            }
        }
    }
}
