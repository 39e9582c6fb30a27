using LosslessExtract.Core.Services;

namespace LosslessExtract.Services;

/// <summary>
/// The sources opened lately, newest first, for the hamburger menu's Open Recent list. Kept in the settings.
/// </summary>
public class RecentFilesService
{
    private const int MaxEntries = 10;

    private static RecentFilesService? _instance;
    public static RecentFilesService Instance => _instance ??= new RecentFilesService(SettingsManager.Instance);

    private readonly SettingsManager _settings;

    public RecentFilesService(SettingsManager settings) => _settings = settings;

    /// <summary>Path and the name shown for it (the file or folder name; a drive root shows as itself).</summary>
    public IReadOnlyList<(string path, string name)> Entries =>
        _settings.RecentFiles.Select(p => (p, DisplayName(p))).ToList();

    /// <summary>Moves the path to the top, dropping its older entry and anything past the cap.</summary>
    public void Record(string path)
    {
        var list = _settings.RecentFiles.Where(p => !SamePath(p, path)).ToList();
        list.Insert(0, path);
        _settings.RecentFiles = list.Take(MaxEntries).ToList();
    }

    public void Clear() => _settings.RecentFiles = new List<string>();

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    private static string DisplayName(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return string.IsNullOrEmpty(name) ? path : name;
    }
}
