/*
 * Converts AppSettings to and from flat section/key/value entries. ToEntries normalizes first and
 * writes numbers with the invariant culture. FromEntries starts from the defaults, applies each
 * recognized entry whose value parses, then normalizes, so unknown keys and unparsable values
 * leave the defaults in place. Both methods use the same section and key names, so entries written
 * by one read back through the other.
 */
namespace CoopSurvivors.Core.Settings;

using System;
using System.Collections.Generic;
using System.Globalization;

public static class AppSettingsMap
{
    public static IReadOnlyList<SettingsEntry> ToEntries(AppSettings settings)
    {
        // The entries reflect the normalized settings, not the raw input.
        var normalized = settings.Normalize();
        // Bool and enum values are written as their names, which bool.TryParse and TryParseQuality
        // read back; the enum name must match its case exactly.
        return
        [
            new("audio", "master_percent", normalized.MasterVolumePercent.ToString(CultureInfo.InvariantCulture)),
            new("audio", "music_percent", normalized.MusicVolumePercent.ToString(CultureInfo.InvariantCulture)),
            new("audio", "sfx_percent", normalized.SfxVolumePercent.ToString(CultureInfo.InvariantCulture)),
            new("display", "fullscreen", normalized.Fullscreen.ToString()),
            new("display", "width", normalized.ResolutionWidth.ToString(CultureInfo.InvariantCulture)),
            new("display", "height", normalized.ResolutionHeight.ToString(CultureInfo.InvariantCulture)),
            new("language", "locale", normalized.Locale),
            new("effects", "own_opacity_percent", normalized.OwnEffectOpacityPercent.ToString(CultureInfo.InvariantCulture)),
            new("effects", "ally_opacity_percent", normalized.AllyEffectOpacityPercent.ToString(CultureInfo.InvariantCulture)),
            new("effects", "ally_quality", normalized.AllyEffectQuality.ToString()),
        ];
    }

    public static AppSettings FromEntries(IEnumerable<SettingsEntry> entries)
    {
        var result = AppSettings.Default;
        foreach (var entry in entries)
        {
            // Section and key are joined with a slash to match one case label, and a later
            // duplicate key overrides an earlier one because each match replaces that property.
            switch ($"{entry.Section}/{entry.Key}")
            {
                case "audio/master_percent" when TryParseInt(entry.Value, out var master): result = result with { MasterVolumePercent = master }; break;
                case "audio/music_percent" when TryParseInt(entry.Value, out var music): result = result with { MusicVolumePercent = music }; break;
                case "audio/sfx_percent" when TryParseInt(entry.Value, out var sfx): result = result with { SfxVolumePercent = sfx }; break;
                case "display/fullscreen" when bool.TryParse(entry.Value, out var fullscreen): result = result with { Fullscreen = fullscreen }; break;
                case "display/width" when TryParseInt(entry.Value, out var width): result = result with { ResolutionWidth = width }; break;
                case "display/height" when TryParseInt(entry.Value, out var height): result = result with { ResolutionHeight = height }; break;
                // Locale has no parse guard, so any string, including an empty one, is copied.
                case "language/locale": result = result with { Locale = entry.Value }; break;
                case "effects/own_opacity_percent" when TryParseInt(entry.Value, out var own): result = result with { OwnEffectOpacityPercent = own }; break;
                case "effects/ally_opacity_percent" when TryParseInt(entry.Value, out var ally): result = result with { AllyEffectOpacityPercent = ally }; break;
                case "effects/ally_quality" when TryParseQuality(entry.Value, out var quality): result = result with { AllyEffectQuality = quality }; break;
            }
        }
        return result.Normalize();
    }

    private static bool TryParseInt(string value, out int result)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

    private static bool TryParseQuality(string value, out EffectQuality quality)
        => Enum.TryParse(value, ignoreCase: false, out quality) && Enum.IsDefined(quality);
}
