namespace LosslessExtract.Core.Services;

public partial class SettingsManager
{
    /// <summary>The update appcast (UpdateService adds the stored serial to its query).</summary>
    public string UpdateAppCastUrl
    {
        get => Get(nameof(UpdateAppCastUrl), "https://updates.example/wp-json/updates/v1/appcast?platform=windows&arch=x64");
        set => Set(nameof(UpdateAppCastUrl), value);
    }
}
