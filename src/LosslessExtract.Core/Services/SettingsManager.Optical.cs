namespace LosslessExtract.Core.Services;

// Addresses of the AccurateRip database and its list of drive read offsets; settings so that a
// test or a mirror can point the lookups elsewhere.
public partial class SettingsManager
{
    public string AccurateRipBaseUrl { get => Get(nameof(AccurateRipBaseUrl), "http://www.accuraterip.com/"); set => Set(nameof(AccurateRipBaseUrl), value); }
    public string AccurateRipDriveOffsetsUrl { get => Get(nameof(AccurateRipDriveOffsetsUrl), "http://www.accuraterip.com/driveoffsets.htm"); set => Set(nameof(AccurateRipDriveOffsetsUrl), value); }
}
