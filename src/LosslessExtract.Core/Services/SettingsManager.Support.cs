namespace LosslessExtract.Core.Services;

public partial class SettingsManager
{
    // Support (the console-log submission in the main view).
    /// <summary>Where a console log is posted for support.</summary>
    public string SupportLogSubmitUrl { get => Get(nameof(SupportLogSubmitUrl), "https://support.example/logs"); set => Set(nameof(SupportLogSubmitUrl), value); }
    /// <summary>The support team's mail address.</summary>
    public string SupportEmail { get => Get(nameof(SupportEmail), "support@vendor.example"); set => Set(nameof(SupportEmail), value); }
}
