namespace LosslessExtract.Core.Services;

public partial class SettingsManager
{
    // The network SACD player's ripping server ("host" or "host:port", port 2002 when left out), as last typed in
    // the Network SACD dialog. Empty until the user gives one.
    public string NetworkSacdPlayerAddress { get => Get(nameof(NetworkSacdPlayerAddress), ""); set => Set(nameof(NetworkSacdPlayerAddress), value); }
}
