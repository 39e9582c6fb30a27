namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// A titleset's VOB or AOB files read as one run of 2048-byte sectors (each file continues where the previous
/// one ends), the way IFO sector numbers count them.
/// </summary>
public static class SectorFiles
{
    public const int SectorSize = 2048;

    /// <summary>A titleset's title files in order from file 1 (VTS_nn_1.VOB... or ATS_nn_1.AOB...).</summary>
    public static List<string> TitlesetFiles(string folder, string prefix, int titleset, string extension) =>
        Enumerable.Range(1, 9).Select(n => Path.Combine(folder, $"{prefix}_{titleset:D2}_{n}.{extension}")).Where(File.Exists).ToList();

    /// <summary>Each file with the first and last sector it holds.</summary>
    public static List<(string Path, long FirstSector, long LastSector)> Ranges(IEnumerable<string> files)
    {
        var ranges = new List<(string, long, long)>();
        long next = 0;
        foreach (var f in files)
        {
            long sectors = new FileInfo(f).Length / SectorSize;
            if (sectors == 0) continue;
            ranges.Add((f, next, next + sectors - 1));
            next += sectors;
        }
        return ranges;
    }

    /// <summary>The byte spans (inclusive) in each file that hold sectors <paramref name="first"/>..<paramref name="last"/>.</summary>
    public static IEnumerable<(string Path, long StartByte, long EndByte)> Map(long first, long last, IEnumerable<(string Path, long FirstSector, long LastSector)> ranges)
    {
        foreach (var (path, from, to) in ranges)
        {
            if (to < first || from > last) continue;
            long a = Math.Max(first, from) - from, b = Math.Min(last, to) - from;
            yield return (path, a * SectorSize, (b + 1) * SectorSize - 1);
        }
    }

    /// <summary>Copies sector spans, in order, into <paramref name="output"/> (a program's standard input).</summary>
    public static async Task CopyAsync(IEnumerable<(long First, long Last)> spans, List<(string Path, long FirstSector, long LastSector)> ranges,
        Stream output, CancellationToken cancellationToken)
    {
        var buffer = new byte[256 * SectorSize];
        foreach (var (first, last) in spans)
            foreach (var (path, start, end) in Map(first, last, ranges))
            {
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
                fs.Position = start;
                long left = end - start + 1;
                while (left > 0)
                {
                    int n = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancellationToken);
                    if (n == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, n), cancellationToken);
                    left -= n;
                }
            }
    }
}
