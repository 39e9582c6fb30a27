using System.Text.Json;
using System.Text.Json.Nodes;

namespace LosslessExtract.Core.Services;

/// <summary>
/// The user's settings, kept as one JSON object in %LOCALAPPDATA%\LosslessExtract\settings.json and
/// written back on every change. Each area adds its settings as properties in its own partial file
/// (Get/Set by property name), so a missing key simply reads as the default.
/// </summary>
public partial class SettingsManager
{
    private static readonly Lazy<SettingsManager> _instance = new(() => new SettingsManager(DefaultPath));
    public static SettingsManager Instance => _instance.Value;

    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "LosslessExtract");

    private static string DefaultPath => Path.Combine(AppDataFolder, "settings.json");

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _lock = new();
    private readonly JsonObject _values;

    public SettingsManager(string path)
    {
        _path = path;
        _values = Load(path);
    }

    private static JsonObject Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj)
                return obj;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged or unreadable file starts the user over with defaults rather than blocking start-up.
        }
        return new JsonObject();
    }

    protected T Get<T>(string key, T fallback)
    {
        lock (_lock)
        {
            if (_values[key] is not { } node) return fallback;
            try { return node.Deserialize<T>() ?? fallback; }
            catch (JsonException) { return fallback; }
        }
    }

    protected void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            _values[key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Write beside and swap, so a crash mid-write never leaves a truncated settings file.
        var temp = _path + ".tmp";
        File.WriteAllText(temp, _values.ToJsonString(WriteOptions));
        File.Move(temp, _path, overwrite: true);
    }

    // Layout
    public double SidebarWidth { get => Get(nameof(SidebarWidth), 420.0); set => Set(nameof(SidebarWidth), value); }

    // Verify Hi-Res (upsampling badge) and the shared verdict database.
    public bool ShowUpsampledBadge { get => Get(nameof(ShowUpsampledBadge), true); set => Set(nameof(ShowUpsampledBadge), value); }
    public bool UseVerifyHiResDatabase { get => Get(nameof(UseVerifyHiResDatabase), true); set => Set(nameof(UseVerifyHiResDatabase), value); }

    // Community titles: replace titles the user already has without asking.
    public bool CommunityReplaceExistingTitles { get => Get(nameof(CommunityReplaceExistingTitles), false); set => Set(nameof(CommunityReplaceExistingTitles), value); }

    // Audio CD: look the disc up on AccurateRip.
    public bool CdRipVerificationEnabled { get => Get(nameof(CdRipVerificationEnabled), true); set => Set(nameof(CdRipVerificationEnabled), value); }

    // Output folder naming (see OutputNaming).
    public string OutputNamingPreset { get => Get(nameof(OutputNamingPreset), "artist_album"); set => Set(nameof(OutputNamingPreset), value); }
    public string OutputNamingCustomTemplate { get => Get(nameof(OutputNamingCustomTemplate), ""); set => Set(nameof(OutputNamingCustomTemplate), value); }

    /// <summary>Tag search source: "musicbrainz", "apple" or "discogs".</summary>
    public string TagMetadataSource { get => Get(nameof(TagMetadataSource), "musicbrainz"); set => Set(nameof(TagMetadataSource), value); }

    /// <summary>
    /// Default output format per codec bucket (CodecBuckets.SettingsKey): "auto", "mka", "m4a", "flac", "wav",
    /// "dsc", "dsf", "dff" or "alac".
    /// </summary>
    public string GetCodecDefaultFormat(string bucketKey) =>
        Get<Dictionary<string, string>>("CodecDefaultFormats", new()).TryGetValue(bucketKey, out var v) ? v : "auto";

    /// <summary>Recently opened source paths, newest first (RecentFilesService).</summary>
    public List<string> RecentFiles { get => Get(nameof(RecentFiles), new List<string>()); set => Set(nameof(RecentFiles), value); }

    // Settings page (SettingsViewModel)
    public string? DefaultOutputFolder { get => Get<string?>(nameof(DefaultOutputFolder), null); set => Set(nameof(DefaultOutputFolder), value); }
    public string DefaultOutputFormat { get => Get(nameof(DefaultOutputFormat), "flac"); set => Set(nameof(DefaultOutputFormat), value); }
    public string SacdFlacSampleRate { get => Get(nameof(SacdFlacSampleRate), "88200"); set => Set(nameof(SacdFlacSampleRate), value); }
    public bool SacdAddReplayGain { get => Get(nameof(SacdAddReplayGain), false); set => Set(nameof(SacdAddReplayGain), value); }

    // Guided tour
    public IEnumerable<string> TourSeenStops { get => Get(nameof(TourSeenStops), new List<string>()); set => Set(nameof(TourSeenStops), value.ToList()); }
    public bool TourHasLoadedSource { get => Get(nameof(TourHasLoadedSource), false); set => Set(nameof(TourHasLoadedSource), value); }

    // Updates
    public bool UpdateAutoCheckEnabled { get => Get(nameof(UpdateAutoCheckEnabled), true); set => Set(nameof(UpdateAutoCheckEnabled), value); }
    /// <summary>UTC.</summary>
    public DateTime? LastUpdateCheck { get => Get<DateTime?>(nameof(LastUpdateCheck), null); set => Set(nameof(LastUpdateCheck), value); }
}
