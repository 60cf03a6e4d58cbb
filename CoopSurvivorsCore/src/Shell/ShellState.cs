namespace CoopSurvivors.Core.Shell;

/// <summary>
/// Represents the discrete states of the shell UI flow.
/// </summary>
public enum ShellState
{
    /// <summary>Auth gate before entering shell.</summary>
    AuthGate,

    /// <summary>Main menu: multiplayer, settings, quit.</summary>
    MainMenu,

    /// <summary>Multiplayer sub-menu: host, join server, browse LAN, direct IP.</summary>
    MultiplayerMenu,

    /// <summary>Settings overlay.</summary>
    Settings,

    /// <summary>Connecting to server (modal with cancel).</summary>
    Connecting,

    /// <summary>In-game HUD active.</summary>
    InGame,

    /// <summary>Pause menu overlay during gameplay.</summary>
    PauseMenu,
}
