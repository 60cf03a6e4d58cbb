/*
 * Mirrors an AccountAuthController's view state into a status label, a code block and two buttons,
 * and sends button presses back to the controller or out through ExitRequested. State may arrive
 * before the node is ready, so OnStatusChanged always stores it but only applies it once _Ready
 * has looked up the child nodes; _Ready then applies whatever was stored. Bind can be called again
 * and detaches from the previous controller first.
 */
using Godot;
using VampireLike.Client.Auth;

namespace VampireLike.Client.Ui;

/// <summary>
/// Shows the device-registration state.
/// Authentication logic lives in AccountAuthController so this remains a simple UI adapter.
/// </summary>
public partial class AccountLoginScreen : Control
{
    private Label _statusLabel = null!;
    private Control _codeBlock = null!;
    private Label _codeLabel = null!;
    private Button _openWebsiteButton = null!;
    private Button _retryButton = null!;
    private Button _exitButton = null!;

    private AccountAuthController? _controller;
    /// <summary>
    /// Placeholder that _Ready applies when no controller state has arrived yet.
    /// </summary>
    private AccountAuthViewState _state = new("ACCOUNT_CHECKING", null, null, false, false);
    /// <summary>
    /// Set only after every child node field is assigned; applying state earlier would touch
    /// unassigned fields.
    /// </summary>
    private bool _ready;

    public event System.Action? ExitRequested;

    public override void _Ready()
    {
        _statusLabel = GetNode<Label>("%StatusLabel");
        _codeBlock = GetNode<Control>("%CodeBlock");
        _codeLabel = GetNode<Label>("%CodeLabel");
        _openWebsiteButton = GetNode<Button>("%OpenWebsiteButton");
        _retryButton = GetNode<Button>("%RetryButton");
        _exitButton = GetNode<Button>("%ExitButton");

        _openWebsiteButton.Pressed += OnOpenWebsitePressed;
        _retryButton.Pressed += OnRetryPressed;
        _exitButton.Pressed += OnExitPressed;

        _ready = true;
        ApplyState(_state);
    }

    public void Bind(AccountAuthController controller)
    {
        System.ArgumentNullException.ThrowIfNull(controller);

        if (_controller is not null)
        {
            _controller.StatusChanged -= OnStatusChanged;
        }

        _controller = controller;
        _controller.StatusChanged += OnStatusChanged;
        // Pushes the controller's current state at once instead of waiting for the next change; a
        // null state leaves the stored one in place.
        var current = _controller.CurrentViewState;
        if (current is not null)
        {
            OnStatusChanged(current);
        }
    }

    public override void _ExitTree()
    {
        if (_controller is not null)
        {
            _controller.StatusChanged -= OnStatusChanged;
        }

        // The button handlers are attached only in _Ready, so a node that never became ready has
        // nothing to detach.
        if (!_ready)
        {
            return;
        }

        _openWebsiteButton.Pressed -= OnOpenWebsitePressed;
        _retryButton.Pressed -= OnRetryPressed;
        _exitButton.Pressed -= OnExitPressed;
    }

    private void OnStatusChanged(AccountAuthViewState state)
    {
        _state = state;
        if (_ready)
        {
            ApplyState(state);
        }
    }

    private void ApplyState(AccountAuthViewState state)
    {
        // StatusKey is a translation key, resolved through Tr.
        _statusLabel.Text = Tr(state.StatusKey);
        _codeLabel.Text = state.UserCode ?? string.Empty;
        // A whitespace-only code still fills the label but keeps the block hidden.
        _codeBlock.Visible = !string.IsNullOrWhiteSpace(state.UserCode);
        _openWebsiteButton.Disabled = !state.CanOpenWebsite;
        _retryButton.Disabled = !state.CanRetry;
    }

    private void OnOpenWebsitePressed()
    {
        _controller?.OpenVerificationWebsite();
    }

    private void OnRetryPressed()
    {
        _controller?.Retry();
    }

    private void OnExitPressed()
    {
        ExitRequested?.Invoke();
    }
}
