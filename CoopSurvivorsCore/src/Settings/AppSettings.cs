/*
 * Holds audio, display, locale and effect settings as an immutable record, with fixed defaults and
 * a Normalize step that returns a corrected copy in place of out-of-range values.
 */
namespace CoopSurvivors.Core.Settings;

public sealed record AppSettings(
    int MasterVolumePercent,
    int MusicVolumePercent,
    int SfxVolumePercent,
    bool Fullscreen,
    int ResolutionWidth,
    int ResolutionHeight,
    string Locale,
    int OwnEffectOpacityPercent,
    int AllyEffectOpacityPercent,
    EffectQuality AllyEffectQuality)
{
    /// <summary>
    /// Expression-bodied, so each read builds a new instance.
    /// </summary>
    public static AppSettings Default => new(100, 80, 100, false, 1280, 720, "ru", 100, 60, EffectQuality.Full);

    /// <summary>
    /// Width and height are checked separately and reset rather than raised to the minimum, so
    /// 500x1080 becomes 1280x1080; an integer cast outside EffectQuality's named values falls back
    /// to Full.
    /// </summary>
    public AppSettings Normalize() => this with
    {
        MasterVolumePercent = Math.Clamp(MasterVolumePercent, 0, 100),
        MusicVolumePercent = Math.Clamp(MusicVolumePercent, 0, 100),
        SfxVolumePercent = Math.Clamp(SfxVolumePercent, 0, 100),
        ResolutionWidth = ResolutionWidth < 640 ? 1280 : ResolutionWidth,
        ResolutionHeight = ResolutionHeight < 360 ? 720 : ResolutionHeight,
        Locale = string.IsNullOrWhiteSpace(Locale) ? "ru" : Locale.Trim(),
        OwnEffectOpacityPercent = Math.Clamp(OwnEffectOpacityPercent, 0, 100),
        AllyEffectOpacityPercent = Math.Clamp(AllyEffectOpacityPercent, 0, 100),
        AllyEffectQuality = Enum.IsDefined(AllyEffectQuality) ? AllyEffectQuality : EffectQuality.Full
    };
}

public sealed record SettingsEntry(string Section, string Key, string Value);
