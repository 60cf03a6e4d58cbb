/*
 * Forwards settings changes as a parameterless Changed event and answers per-effect presentation
 * queries by passing the current settings and the owner and local peer ids to
 * EffectPresentationPolicy.Resolve. Configure must run before Resolve, and leaving the tree
 * unsubscribes and clears the service.
 */
using CoopSurvivors.Core.Settings;
using Godot;
using System;

namespace VampireLike.Client.Settings;

/// <summary>
/// Adapts immutable settings policy into live presentation decisions with no extra draws.
/// </summary>
public sealed partial class EffectPresentationService : Node
{
    private SettingsService? _settingsService;

    public event Action? Changed;

    public void Configure(SettingsService settingsService)
    {
        ArgumentNullException.ThrowIfNull(settingsService);
        // Reconfiguring first unsubscribes from the previous service, so one settings change never
        // raises Changed twice.
        if (_settingsService != null)
            _settingsService.Changed -= OnSettingsChanged;
        _settingsService = settingsService;
        _settingsService.Changed += OnSettingsChanged;
    }

    public EffectPresentationDecision Resolve(long ownerPeerId, long localPeerId)
    {
        if (_settingsService == null)
            throw new InvalidOperationException("EffectPresentationService must be configured before use.");
        return EffectPresentationPolicy.Resolve(_settingsService.Current, ownerPeerId, localPeerId);
    }

    public override void _ExitTree()
    {
        if (_settingsService != null)
        {
            _settingsService.Changed -= OnSettingsChanged;
            _settingsService = null;
        }
    }

    private void OnSettingsChanged(AppSettings _) => Changed?.Invoke();
}
