/*
 * Shows one local player's match overlay. Configure subscribes to the network bridge's events and
 * _ExitTree unsubscribes them. While the HUD is active, the handlers write team progress, the
 * local player's HP and the downed or defeat text into labels that _Ready creates. Level-up offers
 * become buttons built from catalog entries; pressing one sends the pick through the bridge and
 * removes every button. _Ready must run before Begin. Events are dropped until SetActive(true).
 */
using System;
using System.Collections.Generic;
using CoopSurvivors.Core.Items;
using CoopSurvivors.Core.Players;
using CoopSurvivors.Core.Sessions;
using Godot;
using VampireLike.Networking;

namespace VampireLike.Client;

/// <summary>
/// The in-match overlay: team level and XP, the local player's HP, downed and defeat notices, and
/// the level-up choices, whose pick goes to the server. Made in code, so it builds its own controls.
/// </summary>
public partial class GameplayHud : Control
{
    /// <summary>
    /// Null until Configure, which is why _ExitTree checks it.
    /// </summary>
    private GameNetworkBridge? _bridge;
    /// <summary>
    /// These controls are created in _Ready; Begin and the handlers touch them, so they need _Ready
    /// to have run.
    /// </summary>
    private Label _teamLabel = null!;
    private Label _healthLabel = null!;
    private Label _statusLabel = null!;
    private VBoxContainer _choices = null!;
    /// <summary>
    /// Filters the per-peer events down to this client's player. It is 0 until Begin.
    /// </summary>
    private long _localPeerId;
    /// <summary>
    /// False by default, so events that arrive before SetActive(true) are ignored.
    /// </summary>
    private bool _active;

    public void Configure(GameNetworkBridge bridge)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        _bridge = bridge;
        // Each subscription here is matched by one removal in _ExitTree.
        _bridge.TeamProgressReceived += OnTeamProgressReceived;
        _bridge.PlayerHealthReceived += OnPlayerHealthReceived;
        _bridge.LevelUpChoicesReceived += OnLevelUpChoicesReceived;
        _bridge.PlayerLifeStateReceived += OnPlayerLifeStateReceived;
        _bridge.MatchStateReceived += OnMatchStateReceived;
    }

    public override void _Ready()
    {
        _teamLabel = new Label { Name = "TeamLabel" };
        _healthLabel = new Label { Name = "HealthLabel" };
        _statusLabel = new Label { Name = "StatusLabel" };
        _choices = new VBoxContainer { Name = "LevelUpChoices" };
        AddChild(_teamLabel);
        AddChild(_healthLabel);
        AddChild(_statusLabel);
        AddChild(_choices);
    }

    /// <summary>
    /// Clears what an earlier match left before this one's events arrive.
    /// </summary>
    public void Begin(long localPeerId)
    {
        // Stale HP and status from a previous match would otherwise stay until new events arrive.
        _localPeerId = localPeerId;
        _teamLabel.Text = string.Empty;
        _healthLabel.Text = string.Empty;
        _statusLabel.Text = string.Empty;
        ClearChoices();
    }

    /// <summary>
    /// An inactive HUD is hidden and ignores the bridge's events.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;
        Visible = active;
        if (!active)
        {
            // Removing the offer keeps a stale level-up choice from showing when the HUD is shown
            // again.
            ClearChoices();
        }
    }

    public override void _ExitTree()
    {
        if (_bridge is null)
        {
            return;
        }

        _bridge.TeamProgressReceived -= OnTeamProgressReceived;
        _bridge.PlayerHealthReceived -= OnPlayerHealthReceived;
        _bridge.LevelUpChoicesReceived -= OnLevelUpChoicesReceived;
        _bridge.PlayerLifeStateReceived -= OnPlayerLifeStateReceived;
        _bridge.MatchStateReceived -= OnMatchStateReceived;
    }

    private void OnTeamProgressReceived(int level, int currentXp, int requiredXp, bool paused)
    {
        if (_active)
        {
            // For example, level 3 with 40 of 100 XP shows the two translated labels followed by
            // "3" and "40/100".
            _teamLabel.Text = $"{Tr("HUD_TEAM_LEVEL")} {level}  {Tr("HUD_XP")} {currentXp}/{requiredXp}";
        }
    }

    private void OnPlayerHealthReceived(long peerId, int currentHp, int maxHp)
    {
        // Health of other peers is ignored.
        if (_active && peerId == _localPeerId)
        {
            _healthLabel.Text = $"{Tr("HUD_HP")} {currentHp}/{maxHp}";
        }
    }

    private void OnLevelUpChoicesReceived(IReadOnlyList<ItemId> choices)
    {
        if (!_active)
        {
            return;
        }

        // A new offer replaces any unanswered one.
        ClearChoices();
        foreach (var itemId in choices)
        {
            var item = ItemCatalog.Get(itemId);
            var button = new Button { Name = $"Choice{itemId}", Text = $"{item.DisplayName}: {item.LevelEffectText}" };
            // foreach gives each iteration its own itemId, so each button sends its own item.
            button.Pressed += () => OnChoicePressed(itemId);
            _choices.AddChild(button);
        }
    }

    private void OnChoicePressed(ItemId itemId)
    {
        _bridge?.SendItemChoice(itemId);
        // One pick per level-up: the offer is gone once answered.
        ClearChoices();
    }

    private void OnPlayerLifeStateReceived(long peerId, PlayerLifeState state)
    {
        if (_active && peerId == _localPeerId)
        {
            // Any state other than Downed clears the text, for example after a revive.
            _statusLabel.Text = state == PlayerLifeState.Downed ? Tr("HUD_DOWNED") : string.Empty;
        }
    }

    private void OnMatchStateReceived(MatchState state)
    {
        if (_active && state == MatchState.Defeat)
        {
            // Defeat overwrites a downed notice. Other match states leave the label as it is.
            _statusLabel.Text = Tr("HUD_DEFEAT");
        }
    }

    private void ClearChoices()
    {
        foreach (var child in _choices.GetChildren())
        {
            // QueueFree removes the nodes at the end of the frame, so old buttons stay children
            // until then, beside any buttons added in the same frame.
            child.QueueFree();
        }
    }
}
