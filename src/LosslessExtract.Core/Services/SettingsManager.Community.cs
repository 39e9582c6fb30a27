namespace LosslessExtract.Core.Services;

public partial class SettingsManager
{
    // Community metadata server ("https://host/api/v1/"). Empty leaves the community lookups and
    // submissions without a server, so they report that instead of calling anything.
    public string CommunityServerBaseAddress { get => Get(nameof(CommunityServerBaseAddress), ""); set => Set(nameof(CommunityServerBaseAddress), value); }
}
