/*
 * Lists the three effect quality settings: full, simplified or off.
 */
namespace CoopSurvivors.Core.Settings;

public enum EffectQuality
{
    Full,
    Simplified,
    Off
}
