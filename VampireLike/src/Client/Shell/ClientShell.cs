/*
 * Builds and runs the client's front-end shell. On ready it creates settings, effects, a local
 * server, a game session controller and account authentication as child nodes, puts the shell
 * screens on their own canvas layer, wires their events and starts authentication. A
 * ShellStateMachine holds the current shell state. Every UI or session event applies a transition
 * to it and then calls RefreshScreenVisibility, which shows the screen matching that state. The
 * network bridge must be supplied through ConfigureNetworkBridge before the node enters the tree,
 * and the Escape key is routed by state to pause, resume or back navigation.
 */
using System;
using CoopSurvivors.Core.Shell;
using Godot;
using VampireLike.Client.Ui;
using VampireLike.Client.Auth;
using VampireLike.Client.Settings;
using VampireLike.Networking;
using VampireLike.Shared;

namespace VampireLike.Client.Shell;

public partial class ClientShell : Node
{
    private const string AccountLoginScenePath = "res://scenes/ui/shell/AccountLoginScreen.tscn";
    private const string MainMenuScenePath = "res://scenes/ui/shell/MainMenuScreen.tscn";
    private const string MultiplayerScenePath = "res://scenes/ui/shell/MultiplayerMenuScreen.tscn";
    private const string SettingsScenePath = "res://scenes/ui/shell/SettingsScreen.tscn";
    private const string PauseScenePath = "res://scenes/ui/shell/PauseMenuScreen.tscn";
    private const string ConnectionOverlayScenePath = "res://scenes/ui/shell/ConnectionOverlay.tscn";
    /// <summary>
    /// Decides which screen is visible, so every handler changes it first and refreshes visibility
    /// afterwards.
    /// </summary>
    private readonly ShellStateMachine _state = new();
    private GameNetworkBridge? _bridge;
    private SettingsService? _settings;
    private EffectPresentationService? _effects;
    private LocalServerProcess? _localServer;
    private GameSessionController? _session;
    private System.Net.Http.HttpClient? _authHttpClient;
    private AccountAuthController? _authController;
    private CanvasLayer? _shellUiLayer;
    private AccountLoginScreen? _accountLogin;
    private MainMenuScreen? _mainMenu;
    private MultiplayerMenuScreen? _multiplayerMenu;
    private SettingsScreen? _settingsScreen;
    private PauseMenuScreen? _pauseMenu;
    private ConnectionOverlay? _connectionOverlay;
    /// <summary>
    /// Set only when a session has actually started and cleared on failure, leaving or disconnect.
    /// It lets OnSessionDisconnected choose between the multiplayer menu and the main menu.
    /// </summary>
    private ConnectionOrigin? _activeOrigin;
    /// <summary>
    /// A token for the connection overlay. Starting a connection, starting a session and showing a
    /// transient error each increment it. A pending error timer hides the overlay only if the value
    /// it captured is still current.
    /// </summary>
    private int _overlayGeneration;

    public void ConfigureNetworkBridge(GameNetworkBridge bridge)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        // The bridge is handed to the session controller inside _Ready, so an assignment after
        // that point would never reach it.
        if (IsNodeReady()) throw new InvalidOperationException("GameNetworkBridge must be configured before ClientShell enters the scene tree.");
        _bridge = bridge;
    }

    public override void _Ready()
    {
        if (_bridge is null) throw new InvalidOperationException("GameNetworkBridge must be configured before ClientShell is ready.");
        _settings = new SettingsService { Name = nameof(SettingsService) };
        AddChild(_settings);
        // Settings are loaded before the effects service and the settings screen are configured
        // with this service.
        _settings.LoadAndApply();
        _effects = new EffectPresentationService { Name = nameof(EffectPresentationService) };
        _effects.Configure(_settings);
        AddChild(_effects);
        _localServer = new LocalServerProcess { Name = nameof(LocalServerProcess) };
        AddChild(_localServer);
        _session = new GameSessionController { Name = nameof(GameSessionController) };
        _session.ConfigureNetworkBridge(_bridge);
        _session.ConfigureEffects(_effects);
        AddChild(_session);
        // Must run before the next line, because it creates the _authController that the session
        // controller receives as its game session provider.
        ConfigureAccountAuthentication();
        _session.ConfigureGameSessionProvider(_authController);
        // Layer 20 draws the shell screens above canvas layers at the default layer 1.
        _shellUiLayer = new CanvasLayer { Name = "ShellUiLayer", Layer = 20 };
        AddChild(_shellUiLayer);
        InstantiateScreens();
        WireEvents();
        RefreshScreenVisibility();
        // Runs last so the AuthenticationSucceeded handler and the screens already exist. A
        // success raised immediately is therefore still handled.
        _authController.StartAuthentication();
    }

    public override void _ExitTree()
    {
        if (_authController is not null) _authController.AuthenticationSucceeded -= OnAuthenticationSucceeded;
        // The shell created this HttpClient in ConfigureAccountAuthentication, so it disposes it
        // here.
        _authHttpClient?.Dispose();
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh Escape presses count. Key-repeat echoes are ignored, so holding Escape does
        // not toggle pause repeatedly.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo || key.Keycode != Key.Escape) return;
        var handled = true;
        switch (_state.State)
        {
            case ShellState.InGame: OpenPauseMenu(); break;
            case ShellState.PauseMenu: ResumeFromPause(); break;
            case ShellState.Settings: _state.CloseSettings(); RefreshScreenVisibility(); break;
            case ShellState.MultiplayerMenu: OnMultiplayerBackRequested(); break;
            default: handled = false; break;
        }
        // Input is consumed only when the current state used Escape. In other states, such as
        // AuthGate or MainMenu, the event keeps propagating.
        if (handled) GetViewport().SetInputAsHandled();
    }

    private void ConfigureAccountAuthentication()
    {
        var apiBaseUrl = GameAuthApiConfig.Load();
        // Authentication requests give up after 10 seconds.
        _authHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
        var client = new GameAuthApiClient(_authHttpClient, apiBaseUrl);
        var store = new GameSessionStore(ProjectSettings.GlobalizePath("user://game-session.json"));
        _authController = new() { Name = nameof(AccountAuthController) };
        _authController.Configure(client, store);
        AddChild(_authController);
    }

    private void InstantiateScreens()
    {
        _accountLogin = LoadScreen<AccountLoginScreen>(AccountLoginScenePath);
        _mainMenu = LoadScreen<MainMenuScreen>(MainMenuScenePath);
        _multiplayerMenu = LoadScreen<MultiplayerMenuScreen>(MultiplayerScenePath);
        _settingsScreen = LoadScreen<SettingsScreen>(SettingsScenePath);
        _pauseMenu = LoadScreen<PauseMenuScreen>(PauseScenePath);
        _connectionOverlay = LoadScreen<ConnectionOverlay>(ConnectionOverlayScenePath);
        // The settings screen receives its settings service before it is added to the tree below.
        _settingsScreen.Configure(_settings!);
        _shellUiLayer!.AddChild(_accountLogin);
        _shellUiLayer.AddChild(_mainMenu);
        _shellUiLayer.AddChild(_multiplayerMenu);
        _shellUiLayer.AddChild(_settingsScreen);
        _shellUiLayer.AddChild(_pauseMenu);
        _shellUiLayer.AddChild(_connectionOverlay);
        _accountLogin.Bind(_authController!);
    }

    /// <summary>
    /// GD.Load returning null becomes an exception naming the path. Instantiate&lt;T&gt; then
    /// requires the scene root to be of type T.
    /// </summary>
    private static T LoadScreen<T>(string path) where T : Node =>
        (GD.Load<PackedScene>(path)
        ?? throw new InvalidOperationException($"Could not load shell scene: {path}")).Instantiate<T>();

    private void WireEvents()
    {
        _authController!.AuthenticationSucceeded += OnAuthenticationSucceeded;
        _accountLogin!.ExitRequested += OnExitRequested;
        _mainMenu!.SinglePlayerRequested += OnSinglePlayerRequested;
        _mainMenu.MultiplayerRequested += OnMultiplayerRequested;
        _mainMenu.SettingsRequested += OnMainSettingsRequested;
        _mainMenu.ExitRequested += OnExitRequested;
        _multiplayerMenu!.OnlineRequested += OnOnlineRequested;
        _multiplayerMenu.DirectConnectRequested += OnDirectConnectRequested;
        _multiplayerMenu.BackRequested += OnMultiplayerBackRequested;
        _settingsScreen!.BackRequested += OnSettingsBackRequested;
        _pauseMenu!.ContinueRequested += OnPauseContinueRequested;
        _pauseMenu.SettingsRequested += OnPauseSettingsRequested;
        _pauseMenu.MainMenuRequested += OnPauseMainMenuRequested;
        _session!.Connecting += OnSessionConnecting;
        _session.SessionStarted += OnSessionStarted;
        _session.SessionFailed += OnSessionFailed;
        _session.SessionDisconnected += OnSessionDisconnected;
    }

    private void OnAuthenticationSucceeded(GameSessionRecord _)
    {
        // A success arriving outside the auth gate is ignored, so it cannot yank the player out of
        // a menu or a game.
        if (_state.State != ShellState.AuthGate) return;
        _state.AuthenticationSucceeded();
        RefreshScreenVisibility();
    }

    private void OnSinglePlayerRequested()
    {
        // BeginConnection runs before the session starts, so the state is already Connecting when
        // any session event arrives.
        BeginConnection(ConnectionOrigin.Solo);
        _session!.StartLocalSolo(_localServer!);
    }

    private void OnMultiplayerRequested()
    {
        // Hides any error left over from a failed connection before the multiplayer menu opens.
        _connectionOverlay!.HideOverlay();
        _multiplayerMenu!.ClearError();
        _state.OpenMultiplayer();
        RefreshScreenVisibility();
    }

    private void OnMainSettingsRequested()
    {
        _connectionOverlay!.HideOverlay();
        _state.OpenSettings();
        _settingsScreen!.RefreshFromCurrent();
        RefreshScreenVisibility();
    }

    private void OnExitRequested()
    {
        // The session is left before the local server is stopped, and both happen before quitting.
        _session!.LeaveSession(_localServer!);
        _localServer!.Stop();
        GetTree().Quit();
    }

    private void OnOnlineRequested()
    {
        _multiplayerMenu!.ClearError();
        BeginConnection(ConnectionOrigin.Online);
        _session!.StartRemote(ConnectionOrigin.Online, OnlineEndpointConfig.GetEndpoint());
    }

    private void OnDirectConnectRequested(string host)
    {
        _multiplayerMenu!.ClearError();
        // Passes 7777 as the port along with the typed host. If TryCreate fails, an error is shown
        // and the shell state stays unchanged.
        if (!ConnectionEndpoint.TryCreate(host, 7777, out var endpoint))
        {
            _multiplayerMenu.ShowError("ERROR_INVALID_ADDRESS");
            return;
        }
        BeginConnection(ConnectionOrigin.Direct);
        _session!.StartRemote(ConnectionOrigin.Direct, endpoint);
    }

    private void OnMultiplayerBackRequested()
    {
        _connectionOverlay!.HideOverlay();
        _state.BackToMainMenu();
        RefreshScreenVisibility();
    }

    private void OnSettingsBackRequested()
    {
        _state.CloseSettings();
        RefreshScreenVisibility();
    }

    private void OnPauseContinueRequested() => ResumeFromPause();

    private void OnPauseSettingsRequested()
    {
        _state.OpenSettings();
        _settingsScreen!.RefreshFromCurrent();
        RefreshScreenVisibility();
    }

    private void OnPauseMainMenuRequested()
    {
        // A solo game's authoritative pause is lifted before leaving the session.
        if (_session!.CurrentOrigin is ConnectionOrigin.Solo) _session.SetAuthoritativeSoloPause(false);
        _session.LeaveSession(_localServer!);
        _activeOrigin = null;
        _state.ReturnToMainMenuFromSession();
        RefreshScreenVisibility();
    }

    private void OpenPauseMenu()
    {
        _state.OpenPause();
        // Only a solo session gets an authoritative pause. Other origins just record the pause
        // menu as open, with the authoritative flag false.
        var authoritative = _session!.CurrentOrigin is ConnectionOrigin.Solo;
        _session.SetPauseMenuOpen(true, authoritative);
        if (authoritative) _session.SetAuthoritativeSoloPause(true);
        RefreshScreenVisibility();
    }

    private void ResumeFromPause()
    {
        // Mirrors OpenPauseMenu: it clears the solo authoritative pause, then closes the pause
        // menu.
        if (_session!.CurrentOrigin is ConnectionOrigin.Solo) _session.SetAuthoritativeSoloPause(false);
        _session.SetPauseMenuOpen(false, false);
        _state.Resume();
        RefreshScreenVisibility();
    }

    private void BeginConnection(ConnectionOrigin origin)
    {
        // Increments the generation, so a pending error timer from an earlier attempt cannot hide
        // the new connecting overlay.
        _overlayGeneration++;
        _state.BeginConnection(origin);
        RefreshScreenVisibility();
        _connectionOverlay!.ShowConnecting();
    }

    private void OnSessionConnecting(ConnectionOrigin _) => _connectionOverlay!.ShowConnecting();

    private void OnSessionStarted(long _, ConnectionOrigin origin)
    {
        _activeOrigin = origin;
        // Increments the generation so that any error timer still running will not act later.
        _overlayGeneration++;
        _connectionOverlay!.HideOverlay();
        _state.ConnectionSucceeded();
        RefreshScreenVisibility();
    }

    private void OnSessionFailed(ConnectionOrigin _, string translationKey)
    {
        _activeOrigin = null;
        _state.ConnectionFailed();
        RefreshScreenVisibility();
        // The error is shown after the refresh, because the refresh hides the overlay in every
        // state except Connecting.
        ShowTransientOverlayError(translationKey);
    }

    private void OnSessionDisconnected(string translationKey)
    {
        var previousOrigin = _activeOrigin;
        _activeOrigin = null;
        // Only leaves screens that belong to a session: in game, paused, or settings opened from
        // pause. Settings opened from the main menu stay open.
        if (_state.State is ShellState.InGame or ShellState.PauseMenu ||
            (_state.State == ShellState.Settings && _state.SettingsReturnState == ShellState.PauseMenu))
        {
            _state.ReturnToMainMenuFromSession();
            // A disconnect from an online or direct game lands back on the multiplayer menu. A
            // solo disconnect stays on the main menu.
            if (previousOrigin is ConnectionOrigin.Online or ConnectionOrigin.Direct) _state.OpenMultiplayer();
        }
        RefreshScreenVisibility();
        ShowTransientOverlayError(translationKey);
    }

    /// <summary>
    /// Fire-and-forget error display. For example, after a failure the generation goes from 4 to 5.
    /// If the player starts connecting again, it becomes 6. When the 2.5-second timer fires, 5 no
    /// longer matches 6, so the connecting overlay is left alone.
    /// </summary>
    private async void ShowTransientOverlayError(string translationKey)
    {
        var generation = ++_overlayGeneration;
        _connectionOverlay!.ShowError(translationKey);
        var timer = GetTree().CreateTimer(2.5, processInPhysics: false);
        await ToSignal(timer, SceneTreeTimer.SignalName.Timeout);
        if (generation == _overlayGeneration && _state.State != ShellState.Connecting) _connectionOverlay.HideOverlay();
    }

    private void RefreshScreenVisibility()
    {
        _accountLogin!.Visible = _state.State == ShellState.AuthGate;
        _mainMenu!.Visible = _state.State == ShellState.MainMenu;
        _multiplayerMenu!.Visible = _state.State == ShellState.MultiplayerMenu;
        _settingsScreen!.Visible = _state.State == ShellState.Settings;
        _pauseMenu!.Visible = _state.State == ShellState.PauseMenu;
        // The overlay follows the state. It shows "connecting" only in the Connecting state and is
        // hidden in every other state, including hiding any error currently displayed.
        if (_state.State == ShellState.Connecting) _connectionOverlay!.ShowConnecting();
        else _connectionOverlay!.HideOverlay();
    }
}
