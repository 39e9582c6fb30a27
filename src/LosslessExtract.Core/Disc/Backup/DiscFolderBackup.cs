namespace LosslessExtract.Disc.Backup;

/// <summary>
/// Copies a disc's structure folders to a backup folder, file by file, and checks each copy's length.
/// The subclasses name the folders each disc kind needs.
/// </summary>
public abstract class DiscFolderBackup
{
    protected abstract string[] Folders { get; }

    /// <summary>Copies <paramref name="discRoot"/>'s structure into <paramref name="destination"/>; returns the number of files.</summary>
    public async Task<int> BackupAsync(string discRoot, string destination, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var files = Folders.Select(f => Path.Combine(discRoot, f)).Where(Directory.Exists)
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)).ToList();
        if (files.Count == 0) throw new DirectoryNotFoundException($"No {string.Join("/", Folders)} folder in {discRoot}.");
        long total = Math.Max(1, files.Sum(f => new FileInfo(f).Length)), done = 0;
        var buffer = new byte[1 << 20];
        foreach (var file in files)
        {
            var target = Path.Combine(destination, Path.GetRelativePath(discRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var from = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true))
            await using (var to = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                int n;
                while ((n = await from.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, n), cancellationToken);
                    done += n;
                    progress?.Report(done / (double)total);
                }
            }
            if (new FileInfo(target).Length != new FileInfo(file).Length)
                throw new IOException($"The copy of {Path.GetFileName(file)} is incomplete.");
        }
        return files.Count;
    }
}

public class VIDEOTSBackupService : DiscFolderBackup
{
    protected override string[] Folders => new[] { "VIDEO_TS" };
}

public class DVDAudioBackupService : DiscFolderBackup
{
    // A DVD-Audio disc's video zone is part of the disc: players that only read VIDEO_TS use it.
    protected override string[] Folders => new[] { "AUDIO_TS", "VIDEO_TS" };
}

public class BDMVBackupService : DiscFolderBackup
{
    protected override string[] Folders => new[] { "BDMV", "CERTIFICATE" };
}
