using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Services;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// True while the licence server has granted use: a licence covering this version, or a running
    /// trial. Checking, an expired trial and a version past the update plan are not.
    /// </summary>
    public bool IsLicensed => LicenseService.Instance.Status is LicenseService.LicenseStatus.Licensed
        or LicenseService.LicenseStatus.LicensedUpdateExpired
        or LicenseService.LicenseStatus.Trial;

    /// <summary>
    /// Waits for the start-up licence check (starting it if App has not yet) and has bindings read
    /// IsLicensed again.
    /// </summary>
    public async Task CheckLicenseActivationAsync()
    {
        await LicenseService.Instance.Initialize();
        OnPropertyChanged(nameof(IsLicensed));
    }
}
