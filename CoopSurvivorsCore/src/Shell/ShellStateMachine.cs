/*
 * Tracks which screen the desktop client shows and allows only listed transitions, with each
 * method checking the current state and throwing InvalidOperationException otherwise. Settings
 * remember whether they were opened from the main or pause menu, and a connection remembers its
 * origin so that a failure returns to the right menu. Leaving a session resets both remembered
 * values.
 */
namespace CoopSurvivors.Core.Shell;

using System;

/// <summary>Authoritative shell/session lifecycle for the native desktop client.</summary>
public sealed class ShellStateMachine
{
    public ShellState State { get; private set; } = ShellState.AuthGate;
    /// <summary>
    /// Holds MainMenu or PauseMenu; it is set by OpenSettings and reset by
    /// ReturnToMainMenuFromSession.
    /// </summary>
    public ShellState SettingsReturnState { get; private set; } = ShellState.MainMenu;
    public ConnectionOrigin? PendingConnectionOrigin { get; private set; }

    public void AuthenticationSucceeded()
    {
        RequireState(ShellState.AuthGate);
        State = ShellState.MainMenu;
    }

    public void OpenMultiplayer() { RequireState(ShellState.MainMenu); State = ShellState.MultiplayerMenu; }
    public void BackToMainMenu() { RequireState(ShellState.MultiplayerMenu); State = ShellState.MainMenu; }

    public void OpenSettings()
    {
        if (State != ShellState.MainMenu && State != ShellState.PauseMenu) throw InvalidTransition(nameof(OpenSettings));
        SettingsReturnState = State;
        State = ShellState.Settings;
    }

    public void CloseSettings()
    {
        RequireState(ShellState.Settings);
        State = SettingsReturnState;
    }

    public void BeginConnection(ConnectionOrigin origin)
    {
        // Solo starts from the main menu and Online or Direct from the multiplayer menu, while any
        // other value is refused.
        bool allowed = origin switch
        {
            ConnectionOrigin.Solo => State == ShellState.MainMenu,
            ConnectionOrigin.Online or ConnectionOrigin.Direct => State == ShellState.MultiplayerMenu,
            _ => false,
        };
        if (!allowed) throw InvalidTransition(nameof(BeginConnection));
        PendingConnectionOrigin = origin;
        State = ShellState.Connecting;
    }

    public void ConnectionSucceeded()
    {
        RequireState(ShellState.Connecting);
        if (PendingConnectionOrigin is null) throw InvalidTransition(nameof(ConnectionSucceeded));
        // The origin is kept while in game and cleared only when the session is left.
        State = ShellState.InGame;
    }

    public void ConnectionFailed()
    {
        RequireState(ShellState.Connecting);
        if (PendingConnectionOrigin is not { } origin) throw InvalidTransition(nameof(ConnectionFailed));
        // Online and Direct both began from the multiplayer menu, so only a solo origin returns
        // to the main menu.
        State = origin == ConnectionOrigin.Solo ? ShellState.MainMenu : ShellState.MultiplayerMenu;
        PendingConnectionOrigin = null;
    }

    public void OpenPause() { RequireState(ShellState.InGame); State = ShellState.PauseMenu; }
    public void Resume() { RequireState(ShellState.PauseMenu); State = ShellState.InGame; }

    public void ReturnToMainMenuFromSession()
    {
        // Leaving is also allowed from Settings opened over the pause menu, so a player can quit
        // to the main menu from there.
        if (State is not (ShellState.InGame or ShellState.PauseMenu) && !(State == ShellState.Settings && SettingsReturnState == ShellState.PauseMenu))
            throw InvalidTransition(nameof(ReturnToMainMenuFromSession));
        State = ShellState.MainMenu;
        SettingsReturnState = ShellState.MainMenu;
        PendingConnectionOrigin = null;
    }

    private void RequireState(ShellState required)
    {
        // The message names the required state, for example "requires MainMenu", rather than the
        // calling method.
        if (State != required) throw InvalidTransition($"requires {required}");
    }

    private InvalidOperationException InvalidTransition(string operation)
        => new($"Invalid shell transition: {operation} while in {State}.");
}
