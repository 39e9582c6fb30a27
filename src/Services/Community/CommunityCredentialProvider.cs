using LosslessExtract.Services;

namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// Community submissions follow the licence: a licensed copy sends its serial, a copy in an active
/// trial its machine fingerprint. An expired trial, a version the licence does not cover, or a
/// status still being checked may not submit. Lives in the app because the licence does.
/// </summary>
public sealed class CommunityCredentialProvider : ICommunityCredentials
{
    public bool MayAttemptSubmission => LicenseService.Instance.GrantsUse;

    public string? SubmitterKey
    {
        get
        {
            var license = LicenseService.Instance;
            return license.Status is LicenseService.LicenseStatus.Licensed or LicenseService.LicenseStatus.LicensedUpdateExpired
                ? license.StoredSerial
                : license.HardwareFingerprint;
        }
    }
}
