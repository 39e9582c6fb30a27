using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Services;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>True while the licence server has granted use (see LicenseService.GrantsUse).</summary>
    public bool IsLicensed => LicenseService.Instance.GrantsUse;

    /// <summary>
    /// Waits for the start-up licence check (starting it if App has not yet) and has bindings read
    /// IsLicensed again.
    /// </summary>
    public async Task CheckLicenseActivationAsync()
    {
        await LicenseService.Instance.Initialize();
        OnPropertyChanged(nameof(IsLicensed));
    }

    /// <summary>
    /// Extraction and a row's backup are what the licence or trial grants: without it the view shows
    /// the licence dialog. True when they may run.
    /// </summary>
    private async Task<bool> CheckLicensedOrAlertAsync()
    {
        await CheckLicenseActivationAsync();
        if (!IsLicensed) ShowingLicenseRequiredAlert = true;
        return IsLicensed;
    }
}
