using System;
using Godot;

namespace VampireLike.Client.Ui;

/// <summary>
/// Secondary mode-selection panel shown before connecting. Offers the Online
/// action, Direct IP which expands a host-name field, and Back.
/// Pure presentation: it only raises events.
/// </summary>
public partial class MultiplayerMenuScreen : Control
{
    private Button _onlineButton = null!;
    private Button _directIpButton = null!;
    private VBoxContainer _directPanel = null!;
    private LineEdit _hostInput = null!;
    private Button _directConnectButton = null!;
    private Label _errorLabel = null!;
    private Button _backButton = null!;

    /// <summary>The player chose the online path.</summary>
    public event Action? OnlineRequested;

    /// <summary>The player submitted a direct connect host name.</summary>
    public event Action<string>? DirectConnectRequested;

    /// <summary>The player chose to leave this panel.</summary>
    public event Action? BackRequested;

    public override void _Ready()
    {
        _onlineButton = GetNode<Button>("%OnlineButton");
        _directIpButton = GetNode<Button>("%DirectIpButton");
        _directPanel = GetNode<VBoxContainer>("%DirectPanel");
        _hostInput = GetNode<LineEdit>("%HostInput");
        _directConnectButton = GetNode<Button>("%DirectConnectButton");
        _errorLabel = GetNode<Label>("%ErrorLabel");
        _backButton = GetNode<Button>("%BackButton");

        _directPanel.Visible = false;
        _errorLabel.Visible = false;

        _onlineButton.Pressed += OnOnlinePressed;
        _directIpButton.Pressed += OnDirectIpPressed;
        _directConnectButton.Pressed += OnDirectConnectPressed;
        _backButton.Pressed += OnBackPressed;
    }

    /// <summary>Show an inline failure message from a translation key.</summary>
    public void ShowError(string translationKey)
    {
        // Tr returns the key unchanged when no translation exists.
        _errorLabel.Text = Tr(translationKey);
        _errorLabel.Visible = true;
    }

    /// <summary>Clear the inline failure message.</summary>
    public void ClearError()
    {
        _errorLabel.Text = string.Empty;
        _errorLabel.Visible = false;
    }

    public override void _ExitTree()
    {
        // Mirrors _Ready: unhook the button handlers attached there.
        if (_onlineButton is null)
        {
            // _Ready never ran, so no handlers were attached and these fields are still null.
            return;
        }

        _onlineButton.Pressed -= OnOnlinePressed;
        _directIpButton.Pressed -= OnDirectIpPressed;
        _directConnectButton.Pressed -= OnDirectConnectPressed;
        _backButton.Pressed -= OnBackPressed;
    }

    private void OnOnlinePressed()
    {
        ClearError();
        OnlineRequested?.Invoke();
    }

    private void OnDirectIpPressed()
    {
        ClearError();
        // A second press collapses the field again. Focus moves only when expanding, so typing
        // goes straight into it.
        _directPanel.Visible = !_directPanel.Visible;
        if (_directPanel.Visible)
        {
            _hostInput.GrabFocus();
        }
    }

    private void OnDirectConnectPressed()
    {
        // Cleared before raising the event, so a listener that calls ShowError synchronously keeps
        // its message.
        ClearError();
        // The host text is passed exactly as typed, even when empty; checks and error messages are
        // left to listeners.
        DirectConnectRequested?.Invoke(_hostInput.Text);
    }

    private void OnBackPressed()
    {
        ClearError();
        // Collapsed here so the panel starts hidden again, as in _Ready, if this screen is shown
        // again.
        _directPanel.Visible = false;
        BackRequested?.Invoke();
    }
}
