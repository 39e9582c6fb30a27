namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// AACS on Blu-ray: a disc is encrypted when it carries the AACS directory (unit key and media key block files)
/// beside BDMV; decrypting needs an AACS library (libaacs, or libmmbd that stands in for it).
/// </summary>
public class AACSService
{
    public static AACSService Instance { get; } = new();

    private static readonly string[] AacsFiles = { "Unit_Key_RO.inf", "MKB_RO.inf", "Content000.cer" };
    private static readonly string[] LibraryNames = OperatingSystem.IsWindows()
        ? new[] { "libaacs.dll", "libmmbd64.dll", "libmmbd.dll" }
        : new[] { "libaacs.so.0", "libaacs.so", "libmmbd.so.0" };

    /// <summary>Whether the disc whose BDMV folder is given carries AACS (its AACS folder, or one inside BDMV).</summary>
    public bool IsEncrypted(string bdmvPath)
    {
        var bdmv = Path.TrimEndingDirectorySeparator(bdmvPath);
        var root = Path.GetDirectoryName(bdmv) ?? bdmv;
        return new[] { Path.Combine(root, "AACS"), Path.Combine(bdmv, "AACS") }
            .Any(dir => Directory.Exists(dir) && AacsFiles.Any(f => File.Exists(Path.Combine(dir, f))));
    }

    /// <summary>The path of an AACS library beside the app, on the library search path, or null.</summary>
    public string? FindLibrary() =>
        LibraryDirectories().SelectMany(d => LibraryNames.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);

    /// <summary>Where an AACS library is looked for: beside the app, on PATH, in MakeMKV's folder or the system's library folders.</summary>
    internal static List<string> LibraryDirectories()
    {
        var dirs = new List<string> { AppContext.BaseDirectory };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                dirs.Add(Path.Combine(Environment.GetFolderPath(pf), "MakeMKV"));
        }
        else dirs.AddRange(new[] { "/usr/lib", "/usr/local/lib", "/usr/lib/x86_64-linux-gnu", "/usr/lib/aarch64-linux-gnu" });
        return dirs;
    }

    public bool HasLibrary => FindLibrary() != null;
}
