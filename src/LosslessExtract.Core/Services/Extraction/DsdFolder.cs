namespace LosslessExtract.Core.Services.Extraction;

/// <summary>A folder of DSD files (.dsf/.dff) treated as one album, like an SACD area.</summary>
public static class DsdFolder
{
    private static readonly string[] Extensions = { ".dsf", ".dff" };

    public static bool IsFile(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path);

    public static bool IsFolder(string path)
    {
        try
        {
            return Directory.Exists(path) && Files(path).Count > 0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>The DSD files of the folder in name order, which is track order for ripped albums.</summary>
    public static List<string> Files(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();
}
