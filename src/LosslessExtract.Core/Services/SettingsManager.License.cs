namespace LosslessExtract.Core.Services;

public partial class SettingsManager
{
    // Licence (LicenseService). None of these grants anything by itself: the server checks the serial
    // and the trial at every start.
    /// <summary>Base address of the licence server; only Debug builds read it.</summary>
    public string LicenseServerUrl { get => Get(nameof(LicenseServerUrl), "https://licensing.example/"); set => Set(nameof(LicenseServerUrl), value); }
    /// <summary>The serial the server last accepted; null when none.</summary>
    public string? LicenseSerial { get => Get<string?>(nameof(LicenseSerial), null); set => Set(nameof(LicenseSerial), value); }
    /// <summary>UTC time of the first run on this machine, where the trial starts.</summary>
    public DateTime? TrialStartDate { get => Get<DateTime?>(nameof(TrialStartDate), null); set => Set(nameof(TrialStartDate), value); }
}
