/*
 * Turns presses of four menu buttons, found by unique scene name when the node is ready, into
 * plain C# events for whatever screen logic subscribes. Each button's Pressed signal goes to one
 * private handler, which raises the matching event only when it has subscribers. The handlers are
 * detached again when the node leaves the tree.
 */
using System;
using Godot;

namespace VampireLike.Client.Ui;

public partial class MainMenuScreen : Control
{
    public event Action? SinglePlayerRequested;
    public event Action? MultiplayerRequested;
    public event Action? SettingsRequested;
    public event Action? ExitRequested;

    private Button _singlePlayerButton = null!;
    private Button _multiplayerButton = null!;
    private Button _settingsButton = null!;
    private Button _exitButton = null!;

    public override void _Ready()
    {
        _singlePlayerButton = GetNode<Button>("%SinglePlayerButton");
        _multiplayerButton = GetNode<Button>("%MultiplayerButton");
        _settingsButton = GetNode<Button>("%SettingsButton");
        _exitButton = GetNode<Button>("%ExitButton");

        _singlePlayerButton.Pressed += OnSinglePlayerPressed;
        _multiplayerButton.Pressed += OnMultiplayerPressed;
        _settingsButton.Pressed += OnSettingsPressed;
        _exitButton.Pressed += OnExitPressed;
    }

    public override void _ExitTree()
    {
        // The button fields are only assigned in _Ready, so this check skips unsubscribing when
        // _Ready never ran and the fields are still null.
        if (_singlePlayerButton == null) return;
        _singlePlayerButton.Pressed -= OnSinglePlayerPressed;
        _multiplayerButton.Pressed -= OnMultiplayerPressed;
        _settingsButton.Pressed -= OnSettingsPressed;
        _exitButton.Pressed -= OnExitPressed;
    }

    private void OnSinglePlayerPressed() => SinglePlayerRequested?.Invoke();
    private void OnMultiplayerPressed() => MultiplayerRequested?.Invoke();
    private void OnSettingsPressed() => SettingsRequested?.Invoke();
    private void OnExitPressed() => ExitRequested?.Invoke();
}
