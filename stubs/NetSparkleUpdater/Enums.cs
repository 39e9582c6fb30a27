// Stands in for NetSparkleUpdater's enums (not served): only the values UpdateService uses.
namespace NetSparkleUpdater.Enums;

/// <summary>What is checked: here only the downloaded installer, never the appcast.</summary>
public enum SecurityMode
{
    OnlyVerifySoftwareDownloads,
}

public enum ValidationResult
{
    Invalid,
    Valid,
}

public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
    /// <summary>The appcast could not be fetched or read.</summary>
    CouldNotDetermine,
}
