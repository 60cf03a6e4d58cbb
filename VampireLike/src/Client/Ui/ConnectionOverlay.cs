/*
 * Shows a translated connecting or error message over the screen and, while visible, absorbs mouse
 * input; it starts hidden once its label is found.
 */
using Godot;

namespace VampireLike.Client.Ui;

public partial class ConnectionOverlay : Control
{
    private Label _statusLabel = null!;

    public override void _Ready()
    {
        _statusLabel = GetNode<Label>("%StatusLabel");
        HideOverlay();
    }

    public void ShowConnecting()
    {
        _statusLabel.Text = Tr("CONNECTING");
        Visible = true;
        // Stop keeps clicks from reaching controls underneath while a message is shown.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public void ShowError(string translationKey)
    {
        _statusLabel.Text = Tr(translationKey);
        Visible = true;
        MouseFilter = MouseFilterEnum.Stop;
    }

    public void HideOverlay()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
    }
}
