/*
 * Turns presses of three scene buttons into the plain C# events ContinueRequested,
 * SettingsRequested and MainMenuRequested, so other code can react without reaching into the
 * buttons. _Ready finds the buttons and subscribes its handlers, and _ExitTree removes those same
 * handlers. A press with no subscriber does nothing.
 */
using System;
using Godot;

namespace VampireLike.Client.Ui;

public partial class PauseMenuScreen : Control
{
    private Button _continueButton = null!;
    private Button _settingsButton = null!;
    private Button _mainMenuButton = null!;

    public event Action? ContinueRequested;
    public event Action? SettingsRequested;
    public event Action? MainMenuRequested;

    public override void _Ready()
    {
        // The "%" prefix looks up nodes marked with a unique name in this scene.
        _continueButton = GetNode<Button>("%ContinueButton");
        _settingsButton = GetNode<Button>("%SettingsButton");
        _mainMenuButton = GetNode<Button>("%MainMenuButton");

        _continueButton.Pressed += OnContinuePressed;
        _settingsButton.Pressed += OnSettingsPressed;
        _mainMenuButton.Pressed += OnMainMenuPressed;
    }

    public override void _ExitTree()
    {
        // The fields stay null until _Ready runs; all three are assigned together there, so
        // checking one is enough.
        if (_continueButton is null)
        {
            return;
        }

        _continueButton.Pressed -= OnContinuePressed;
        _settingsButton.Pressed -= OnSettingsPressed;
        _mainMenuButton.Pressed -= OnMainMenuPressed;
    }

    private void OnContinuePressed()
    {
        ContinueRequested?.Invoke();
    }

    private void OnSettingsPressed()
    {
        SettingsRequested?.Invoke();
    }

    private void OnMainMenuPressed()
    {
        MainMenuRequested?.Invoke();
    }
}
