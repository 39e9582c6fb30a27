/*
 * Loads preferences from the shared SettingsManager into bindable properties when constructed, and
 * writes them back only when SaveSettings is called, so edits stay local until then.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;

namespace LosslessExtract.ViewModels;

/// <summary>
/// ViewModel for the Settings page.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty]
    private string _defaultOutputFolder;

    [ObservableProperty]
    private string _defaultOutputFormat = "flac";

    [ObservableProperty]
    private string _sacdFlacSampleRate = "88200";

    [ObservableProperty]
    private bool _sacdAddReplayGain = false;

    [ObservableProperty]
    private bool _checkForUpdatesOnStartup = true;

    public SettingsViewModel()
    {
        // Overwrites the field initializer defaults, because initializers run before the
        // constructor body.
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = SettingsManager.Instance;
        // A stored null folder becomes an empty string for binding; SaveSettings turns an empty
        // folder back into null.
        DefaultOutputFolder = settings.DefaultOutputFolder ?? "";
        DefaultOutputFormat = settings.DefaultOutputFormat;
        SacdFlacSampleRate = settings.SacdFlacSampleRate;
        SacdAddReplayGain = settings.SacdAddReplayGain;
        CheckForUpdatesOnStartup = settings.UpdateAutoCheckEnabled;
    }

    public void SaveSettings()
    {
        var settings = SettingsManager.Instance;
        settings.DefaultOutputFolder = string.IsNullOrEmpty(DefaultOutputFolder) ? null : DefaultOutputFolder;
        settings.DefaultOutputFormat = DefaultOutputFormat;
        settings.SacdFlacSampleRate = SacdFlacSampleRate;
        settings.SacdAddReplayGain = SacdAddReplayGain;
        // Maps to the differently named UpdateAutoCheckEnabled setting.
        settings.UpdateAutoCheckEnabled = CheckForUpdatesOnStartup;
    }
}
