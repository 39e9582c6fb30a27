// Stands in for NetSparkleUpdater's configurations (not served): the installed version and the
// version the user chose to skip, kept in the Windows registry by RegistryConfiguration.
using Microsoft.Win32;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations;

public class Configuration
{
    public Configuration(IAssemblyAccessor assemblyAccessor)
    {
        AssemblyAccessor = assemblyAccessor;
    }

    public IAssemblyAccessor AssemblyAccessor { get; }

    public string InstalledVersion => AssemblyAccessor.AssemblyVersion;

    /// <summary>Empty when no version is skipped.</summary>
    public string LastVersionSkipped { get; protected set; } = "";

    public virtual void SetVersionToSkip(string version) => LastVersionSkipped = version;
}

/// <summary>
/// Keeps the skipped version under HKEY_CURRENT_USER\Software\{company}\{product}\AutoUpdate, so the
/// choice outlives the process.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class RegistryConfiguration : Configuration
{
    private const string SkippedValueName = "SkipThisVersion";
    private readonly string _keyPath;

    public RegistryConfiguration(IAssemblyAccessor assemblyAccessor) : base(assemblyAccessor)
    {
        _keyPath = $@"Software\{assemblyAccessor.AssemblyCompany}\{assemblyAccessor.AssemblyProduct}\AutoUpdate";
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_keyPath);
        LastVersionSkipped = key?.GetValue(SkippedValueName) as string ?? "";
    }

    public override void SetVersionToSkip(string version)
    {
        base.SetVersionToSkip(version);
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue(SkippedValueName, version);
    }
}
