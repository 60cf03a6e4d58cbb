namespace CoopSurvivors.Core.Settings;

public sealed record EffectPresentationDecision(bool Visible, float Opacity, EffectQuality Quality);

/// <summary>
/// One source of truth for owner/ally cosmetic decisions. Damage and timing remain
/// outside this policy so changing visuals can never change gameplay behavior.
/// </summary>
public static class EffectPresentationPolicy
{
    /// <summary>
    /// Own effects always use full quality; only ally effects can be downgraded or turned off.
    /// </summary>
    public static EffectPresentationDecision Resolve(AppSettings settings, long ownerPeerId, long localPeerId)
    {
        var normalized = settings.Normalize();
        if (ownerPeerId == localPeerId)
        {
            // A percentage becomes a 0 to 1 opacity, so 40 gives 0.4.
            var own = normalized.OwnEffectOpacityPercent / 100f;
            return new EffectPresentationDecision(own > 0f, own, EffectQuality.Full);
        }

        var ally = normalized.AllyEffectOpacityPercent / 100f;
        // Zero ally opacity or Off quality hides the effect, and the result is reported as
        // invisible at zero opacity with Off quality.
        if (ally <= 0f || normalized.AllyEffectQuality == EffectQuality.Off)
            return new EffectPresentationDecision(false, 0f, EffectQuality.Off);
        return new EffectPresentationDecision(true, ally, normalized.AllyEffectQuality);
    }
}
