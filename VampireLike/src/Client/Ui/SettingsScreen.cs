/*
 * Binds a Godot settings panel to a SettingsService, showing the service's current values in
 * sliders, a toggle and option lists, and sending each user change back through the service's
 * setters. _Ready looks up the named child controls, fills the option lists, subscribes the
 * handlers and then copies current values in. Configure supplies the service and refreshes again,
 * so the controls end up synced whichever of the two runs first. While RefreshFromCurrent writes
 * into the controls, the _refreshing flag makes each change handler ignore the signals those
 * writes raise, so loading values never writes them straight back. The back button only raises
 * BackRequested for the owner to act on.
 */
using System;
using CoopSurvivors.Core.Settings;
using Godot;
using VampireLike.Client.Settings;

namespace VampireLike.Client.Ui;

public partial class SettingsScreen : Control
{
    /// <summary>
    /// A resolution's position in this array is its item index in the resolution option, used both
    /// when filling the list and when mapping a selection back to a size.
    /// </summary>
    private static readonly Vector2I[] Resolutions =
    [
        new(1280, 720),
        new(1600, 900),
        new(1920, 1080),
        new(2560, 1440)
    ];

    /// <summary>
    /// Null until Configure runs; the refresh and the change handlers do nothing while it is null.
    /// </summary>
    private SettingsService? _settingsService;
    private HSlider _masterSlider = null!;
    private HSlider _musicSlider = null!;
    private HSlider _sfxSlider = null!;
    private CheckButton _fullscreenToggle = null!;
    private OptionButton _resolutionOption = null!;
    private OptionButton _languageOption = null!;
    private HSlider _ownOpacitySlider = null!;
    private HSlider _allyOpacitySlider = null!;
    private OptionButton _allyQualityOption = null!;
    private Button _backButton = null!;
    /// <summary>
    /// True only inside RefreshFromCurrent, so programmatic control changes are not reported to the
    /// service; the finally block clears it even if a write throws.
    /// </summary>
    private bool _refreshing;

    public event Action? BackRequested;

    public override void _Ready()
    {
        _masterSlider = GetNode<HSlider>("%MasterSlider");
        _musicSlider = GetNode<HSlider>("%MusicSlider");
        _sfxSlider = GetNode<HSlider>("%SfxSlider");
        _fullscreenToggle = GetNode<CheckButton>("%FullscreenToggle");
        _resolutionOption = GetNode<OptionButton>("%ResolutionOption");
        _languageOption = GetNode<OptionButton>("%LanguageOption");
        _ownOpacitySlider = GetNode<HSlider>("%OwnOpacitySlider");
        _allyOpacitySlider = GetNode<HSlider>("%AllyOpacitySlider");
        _allyQualityOption = GetNode<OptionButton>("%AllyQualityOption");
        _backButton = GetNode<Button>("%BackButton");

        // The lists must be filled before RefreshFromCurrent selects indices in them.
        PopulateOptions();

        _masterSlider.ValueChanged += OnMasterChanged;
        _musicSlider.ValueChanged += OnMusicChanged;
        _sfxSlider.ValueChanged += OnSfxChanged;
        _fullscreenToggle.Toggled += OnFullscreenToggled;
        _resolutionOption.ItemSelected += OnResolutionSelected;
        _languageOption.ItemSelected += OnLanguageSelected;
        _ownOpacitySlider.ValueChanged += OnOwnOpacityChanged;
        _allyOpacitySlider.ValueChanged += OnAllyOpacityChanged;
        _allyQualityOption.ItemSelected += OnAllyQualitySelected;
        _backButton.Pressed += OnBackPressed;

        // Does nothing yet if Configure has not been called.
        RefreshFromCurrent();
    }

    public void Configure(SettingsService settingsService)
    {
        ArgumentNullException.ThrowIfNull(settingsService);

        _settingsService = settingsService;
        RefreshFromCurrent();
    }

    public void RefreshFromCurrent()
    {
        // Both are required, because the controls are only looked up in _Ready.
        if (_settingsService is null || !IsNodeReady())
        {
            return;
        }

        AppSettings settings = _settingsService.Current;
        _refreshing = true;

        try
        {
            _masterSlider.Value = settings.MasterVolumePercent;
            _musicSlider.Value = settings.MusicVolumePercent;
            _sfxSlider.Value = settings.SfxVolumePercent;
            _fullscreenToggle.ButtonPressed = settings.Fullscreen;
            _ownOpacitySlider.Value = settings.OwnEffectOpacityPercent;
            _allyOpacitySlider.Value = settings.AllyEffectOpacityPercent;
            // The enum value is used directly as the item index, so it must follow the order in
            // which PopulateOptions adds the three quality items.
            _allyQualityOption.Select((int)settings.AllyEffectQuality);

            // A stored size that matches no entry falls back to index 0, e.g. 1366×768 shows as
            // 1280×720, while the stored value stays unchanged until the user picks a size.
            int resolutionIndex = 0;
            for (int index = 0; index < Resolutions.Length; index++)
            {
                if (Resolutions[index].X == settings.ResolutionWidth &&
                    Resolutions[index].Y == settings.ResolutionHeight)
                {
                    resolutionIndex = index;
                    break;
                }
            }

            _resolutionOption.Select(resolutionIndex);

            int languageIndex = FindLanguageIndex(settings.Locale);
            // An unknown locale shows the first entry.
            _languageOption.Select(languageIndex >= 0 ? languageIndex : 0);
        }
        finally
        {
            _refreshing = false;
        }
    }

    public override void _ExitTree()
    {
        // Skips unsubscribing when _Ready never ran and the controls were never looked up.
        if (_masterSlider is null)
        {
            return;
        }

        _masterSlider.ValueChanged -= OnMasterChanged;
        _musicSlider.ValueChanged -= OnMusicChanged;
        _sfxSlider.ValueChanged -= OnSfxChanged;
        _fullscreenToggle.Toggled -= OnFullscreenToggled;
        _resolutionOption.ItemSelected -= OnResolutionSelected;
        _languageOption.ItemSelected -= OnLanguageSelected;
        _ownOpacitySlider.ValueChanged -= OnOwnOpacityChanged;
        _allyOpacitySlider.ValueChanged -= OnAllyOpacityChanged;
        _allyQualityOption.ItemSelected -= OnAllyQualitySelected;
        _backButton.Pressed -= OnBackPressed;
    }

    private void PopulateOptions()
    {
        _resolutionOption.Clear();
        foreach (Vector2I resolution in Resolutions)
        {
            _resolutionOption.AddItem($"{resolution.X}×{resolution.Y}");
        }

        _languageOption.Clear();
        // Each language item carries its locale code as metadata, which FindLanguageIndex and
        // OnLanguageSelected read back.
        _languageOption.AddItem(Tr("SETTINGS_RUSSIAN"));
        _languageOption.SetItemMetadata(0, "ru");

        _allyQualityOption.Clear();
        _allyQualityOption.AddItem(Tr("EFFECT_QUALITY_FULL"));
        _allyQualityOption.AddItem(Tr("EFFECT_QUALITY_SIMPLIFIED"));
        _allyQualityOption.AddItem(Tr("EFFECT_QUALITY_OFF"));
    }

    private int FindLanguageIndex(string locale)
    {
        // Compares the item metadata with the locale case-insensitively, so "RU" matches "ru";
        // returns -1 if no item matches.
        for (int index = 0; index < _languageOption.ItemCount; index++)
        {
            if (string.Equals(_languageOption.GetItemMetadata(index).ToString(), locale, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private void OnMasterChanged(double value)
    {
        if (!_refreshing)
        {
            // The slider value is rounded to a whole percent, e.g. 42.6 gives 43, and a tie such
            // as 42.5 rounds to even, giving 42.
            _settingsService?.SetMasterVolume((int)Math.Round(value));
        }
    }

    private void OnMusicChanged(double value)
    {
        if (!_refreshing)
        {
            _settingsService?.SetMusicVolume((int)Math.Round(value));
        }
    }

    private void OnSfxChanged(double value)
    {
        if (!_refreshing)
        {
            _settingsService?.SetSfxVolume((int)Math.Round(value));
        }
    }

    private void OnFullscreenToggled(bool enabled)
    {
        if (!_refreshing)
        {
            _settingsService?.SetFullscreen(enabled);
        }
    }

    private void OnResolutionSelected(long index)
    {
        // An index outside the array, such as -1, is ignored.
        if (_refreshing || _settingsService is null || index < 0 || index >= Resolutions.Length)
        {
            return;
        }

        Vector2I resolution = Resolutions[index];
        _settingsService.SetResolution(resolution.X, resolution.Y);
    }

    private void OnLanguageSelected(long index)
    {
        if (_refreshing || _settingsService is null || index < 0 || index >= _languageOption.ItemCount)
        {
            return;
        }

        // The metadata locale code is what gets stored, not the translated label.
        _settingsService.SetLocale(_languageOption.GetItemMetadata((int)index).ToString());
    }

    private void OnOwnOpacityChanged(double value)
    {
        if (!_refreshing)
        {
            _settingsService?.SetOwnEffectOpacity((int)Math.Round(value));
        }
    }

    private void OnAllyOpacityChanged(double value)
    {
        if (!_refreshing)
        {
            _settingsService?.SetAllyEffectOpacity((int)Math.Round(value));
        }
    }

    private void OnAllyQualitySelected(long index)
    {
        // Only indices 0 to 2 are accepted, matching the three items added in PopulateOptions,
        // before the index is cast to EffectQuality.
        if (_refreshing || _settingsService is null || index < 0 || index > 2)
        {
            return;
        }

        _settingsService.SetAllyEffectQuality((EffectQuality)index);
    }

    private void OnBackPressed()
    {
        // If no handler is subscribed, pressing the button has no effect.
        BackRequested?.Invoke();
    }
}
