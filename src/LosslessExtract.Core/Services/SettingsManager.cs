namespace LosslessExtract.Core.Services;

// TEMPORARY until issue 3's SettingsManager is merged; replaced by theirs on merge.
public partial class SettingsManager
{
    public static SettingsManager Instance { get; } = new();
    public string TagMetadataSource { get; set; } = "musicbrainz";
}
