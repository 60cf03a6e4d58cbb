/*
 * Holds the current AppSettings, loads them from a Godot config file, applies them to audio buses,
 * the window and the translation locale, and writes them back. LoadAndApply reads only the keys
 * listed by the default settings' entries, builds Current from whatever was found, then applies
 * and saves. Each setter copies Current with one change and routes it through Update, which
 * normalizes, applies and saves before raising Changed, so listeners get a value that is already
 * live and stored.
 */
using System;
using System.Collections.Generic;
using CoopSurvivors.Core.Settings;
using Godot;

namespace VampireLike.Client.Settings;

public sealed partial class SettingsService : Node
{
    public const string SettingsPath = "user://settings.cfg";

    public AppSettings Current { get; private set; } = AppSettings.Default;
    public event Action<AppSettings>? Changed;

    public void LoadAndApply()
    {
        var entries = new List<SettingsEntry>();
        var config = new ConfigFile();
        // A missing file or a failed load leaves entries empty before FromEntries builds Current.
        if (Godot.FileAccess.FileExists(SettingsPath))
        {
            var error = config.Load(SettingsPath);
            if (error == Error.Ok)
            {
                // The default settings' entries serve as the list of known section and key pairs,
                // so keys in the file that are not in that list are ignored, and found values are
                // passed on as strings.
                foreach (var expected in AppSettingsMap.ToEntries(AppSettings.Default))
                {
                    if (config.HasSectionKey(expected.Section, expected.Key))
                    {
                        entries.Add(new SettingsEntry(
                            expected.Section,
                            expected.Key,
                            config.GetValue(expected.Section, expected.Key).ToString()
                        ));
                    }
                }
            }
            else
            {
                GD.PushWarning(
                    $"Could not load settings from {SettingsPath}: {error}. Defaults will be used."
                );
            }
        }
        Current = AppSettingsMap.FromEntries(entries);
        ApplyAll();
        // Saving right after loading rewrites the file with every entry produced for Current,
        // including keys that were absent from it.
        Save();
    }

    public void SetMasterVolume(int percent) => Update(Current with { MasterVolumePercent = percent });
    public void SetMusicVolume(int percent) => Update(Current with { MusicVolumePercent = percent });
    public void SetSfxVolume(int percent) => Update(Current with { SfxVolumePercent = percent });
    public void SetFullscreen(bool fullscreen) => Update(Current with { Fullscreen = fullscreen });

    public void SetResolution(int width, int height)
        => Update(Current with { ResolutionWidth = width, ResolutionHeight = height });

    public void SetLocale(string locale) => Update(Current with { Locale = locale });
    public void SetOwnEffectOpacity(int percent)
        => Update(Current with { OwnEffectOpacityPercent = percent });
    public void SetAllyEffectOpacity(int percent)
        => Update(Current with { AllyEffectOpacityPercent = percent });
    public void SetAllyEffectQuality(EffectQuality quality)
        => Update(Current with { AllyEffectQuality = quality });

    private void Update(AppSettings next)
    {
        // Normalizing before applying and saving means ApplyAll, the file and the Changed
        // listeners all see the same value.
        Current = next.Normalize();
        ApplyAll();
        Save();
        Changed?.Invoke(Current);
    }

    private void ApplyAll()
    {
        // Master is never created here, while Music and SFX are added when missing, so their
        // volumes still take effect.
        ApplyAudioBus("Master", Current.MasterVolumePercent, false);
        ApplyAudioBus("Music", Current.MusicVolumePercent, true);
        ApplyAudioBus("SFX", Current.SfxVolumePercent, true);
        if (Current.Fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            // The stored resolution is applied only in windowed mode.
            DisplayServer.WindowSetSize(new Vector2I(Current.ResolutionWidth, Current.ResolutionHeight));
        }
        TranslationServer.SetLocale(Current.Locale);
    }

    private static void ApplyAudioBus(string name, int percent, bool createIfMissing)
    {
        int index = AudioServer.GetBusIndex(name);
        if (index < 0 && createIfMissing)
        {
            AudioServer.AddBus();
            // AddBus appends the new bus at the end, so its index is BusCount - 1.
            index = AudioServer.BusCount - 1;
            AudioServer.SetBusName(index, name);
        }
        if (index < 0)
        {
            GD.PushWarning($"Audio bus '{name}' was not found.");
            return;
        }
        // Zero or below mutes the bus instead of computing decibels, since LinearToDb(0) has no
        // finite value; for 50 percent, LinearToDb(0.5) gives about -6 dB.
        AudioServer.SetBusMute(index, percent <= 0);
        if (percent > 0)
            AudioServer.SetBusVolumeDb(index, Mathf.LinearToDb(percent / 100f));
    }

    private void Save()
    {
        var config = new ConfigFile();
        foreach (var entry in AppSettingsMap.ToEntries(Current))
            config.SetValue(entry.Section, entry.Key, entry.Value);
        // A failed save only raises a warning, and Current keeps the new value.
        var error = config.Save(SettingsPath);
        if (error != Error.Ok)
            GD.PushWarning($"Could not save settings to {SettingsPath}: {error}.");
    }
}
