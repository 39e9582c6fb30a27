using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Disc.Optical;

namespace LosslessExtract.Core.Services.Optical;

public sealed class CDTrackInfo
{
    public int Number { get; init; }
    public TimeSpan Duration { get; init; }
    public int StartSector => StartLBA;
    /// <summary>Last sector of the track (inclusive).</summary>
    public int EndSector => EndLBA;
    public int StartLBA { get; init; }
    public int EndLBA { get; init; }
    public int Session { get; init; }
    public int Control { get; init; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
}

/// <summary>What ReadCDAsync found on a disc: its TOC, CD-Text and, when MusicBrainz knows the disc, its release.</summary>
public sealed class CDInfo
{
    public required CdToc Toc { get; init; }
    public required string DriveLetter { get; init; }
    /// <summary>The audio tracks numbered 1 and up.</summary>
    public List<CDTrackInfo> Tracks { get; } = new();
    /// <summary>Audio hidden before track 1 (in its pre-gap), as track 0; null when there is none.</summary>
    public CDTrackInfo? HiddenTrack { get; set; }
    public int AudioSessionLeadOutLBA => Toc.AudioSessionLeadOutLBA;
    public int LeadOutSector => Toc.LeadOutLBA;
    /// <summary>The MusicBrainz disc ID.</summary>
    public string? DiscID { get; set; }
    public string? AlbumArtist { get; set; }
    public string? AlbumTitle { get; set; }
    public string? Genre { get; set; }
    public byte[]? CoverArt { get; set; }
}

/// <summary>
/// Reads an audio CD through the drive's raw commands (TOC, CD-Text), identifies it on
/// MusicBrainz, and probes its audio for HDCD with ffmpeg.
/// </summary>
public class CDReadingService
{
    private const int SectorSize = 2352;
    // A pre-gap shorter than a second before track 1 is the usual lead-in slack, not a hidden track.
    private const int MinHiddenTrackSectors = 75;

    private readonly MusicBrainzService _musicBrainz;
    private readonly string _ffmpegPath;
    private readonly ICdRawDeviceFactory _devices;

    public CDReadingService(MusicBrainzService musicBrainz, string ffmpegPath, ICdRawDeviceFactory devices)
    {
        _musicBrainz = musicBrainz;
        // The bundled build exists only in the Windows app folder; elsewhere ffmpeg is on PATH.
        _ffmpegPath = File.Exists(ffmpegPath) ? ffmpegPath : "ffmpeg";
        _devices = devices;
    }

    /// <summary>
    /// The disc in the drive holding <paramref name="path"/> (its root or a file on it). Null when
    /// the drive cannot be opened or gives no usable TOC. A failed MusicBrainz lookup only
    /// leaves the names from CD-Text.
    /// </summary>
    public async Task<CDInfo?> ReadCDAsync(string path, CancellationToken cancellationToken = default)
    {
        // Audio CDs are only reached through a drive letter ("E:\" or "E:\Track01.cda").
        if (path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0])) return null;
        var drive = path[..1];

        var read = await Task.Run(() =>
        {
            using var device = _devices.Open(drive);
            if (device == null) return default;
            var toc = device.ReadToc(2) is { } full ? CdToc.ParseFullToc(full) : null;
            var text = toc != null && device.ReadToc(5) is { } raw ? CdText.Parse(raw) : null;
            return (Toc: toc, Text: text);
        }, cancellationToken);
        if (read.Toc == null || !read.Toc.Tracks.Any(t => t.IsAudio)) return null;

        var info = Describe(read.Toc, read.Text, drive);
        try
        {
            var release = await _musicBrainz.LookupDiscIdAsync(info.DiscID!, read.Toc.MusicBrainzTocParameter(), cancellationToken);
            if (release != null)
            {
                info.AlbumArtist = release.Artist;
                info.AlbumTitle = release.Title;
                info.Genre = release.Genre;
                foreach (var track in info.Tracks)
                {
                    if (release.Tracks.FirstOrDefault(t => t.Position == track.Number) is not { } named) continue;
                    track.Title = named.Title;
                    track.Artist = named.Artist;
                }
                info.CoverArt = await _musicBrainz.FetchCoverArtAsync(release.ReleaseId, cancellationToken);
            }
        }
        // Offline, busy, timed out or a garbled reply: the disc is still listed, named from CD-Text alone.
        catch (Exception ex) when (ex is HttpRequestException or MusicBrainzBusyException or System.Text.Json.JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)) { }
        return info;
    }

    /// <summary>Tracks, hidden track, disc ID and CD-Text names from a parsed TOC.</summary>
    public static CDInfo Describe(CdToc toc, CdText? text, string driveLetter)
    {
        var info = new CDInfo
        {
            Toc = toc,
            DriveLetter = driveLetter,
            DiscID = toc.MusicBrainzDiscId(),
            AlbumArtist = text?.AlbumPerformer,
            AlbumTitle = text?.AlbumTitle,
        };
        foreach (var t in toc.Tracks.Where(t => t.IsAudio))
        {
            info.Tracks.Add(Track(t.Number, t.StartLBA, toc.EndLBAExclusive(t), t.Session, t.Control,
                text?.TrackTitles.GetValueOrDefault(t.Number), text?.TrackPerformers.GetValueOrDefault(t.Number)));
        }

        var first = toc.Tracks[0];
        if (first.IsAudio && first.StartLBA >= MinHiddenTrackSectors)
            info.HiddenTrack = Track(0, 0, first.StartLBA, first.Session, first.Control, null, null);
        return info;
    }

    private static CDTrackInfo Track(int number, int start, int endExclusive, int session, int control, string? title, string? artist) => new()
    {
        Number = number,
        Duration = TimeSpan.FromSeconds((endExclusive - start) / 75.0),
        StartLBA = start,
        EndLBA = endExclusive - 1,
        Session = session,
        Control = control,
        Title = title,
        Artist = artist,
    };

    /// <summary>
    /// Reads up to <paramref name="seconds"/> of the track from the drive and runs it through
    /// ffmpeg's hdcd filter, which reports at the end whether HDCD codes were found. Null when the
    /// drive or ffmpeg could not be used.
    /// </summary>
    public async Task<bool?> ProbeHDCDAsync(string driveLetter, int startLBA, int endLBA, int seconds = 60, CancellationToken cancellationToken = default)
    {
        using var device = _devices.Open(driveLetter);
        if (device == null) return null;

        var readOk = true;
        ExtractionRun run;
        try
        {
            // The filter puts out 32-bit samples, which the null muxer's default 16-bit encoder would refuse.
            run = await FFmpegService.RunAsync(_ffmpegPath, ["-hide_banner", "-nostats", "-f", "s16le", "-ar", "44100", "-ac", "2",
                "-i", "pipe:0", "-af", "hdcd", "-c:a", "pcm_s32le", "-f", "null", "-"], null, async (stdin, ct) =>
            {
                try
                {
                    // 26 sectors (61,152 bytes) keeps each READ CD under the usual 64 KiB transfer limit.
                    var buffer = new byte[26 * SectorSize];
                    var last = Math.Min(endLBA, startLBA + seconds * 75 - 1);
                    for (var lba = startLBA; lba <= last && readOk; lba += 26)
                    {
                        var count = Math.Min(26, last - lba + 1);
                        readOk = await Task.Run(() => device.ReadAudio(lba, count, buffer), ct);
                        if (readOk) await stdin.WriteAsync(buffer.AsMemory(0, count * SectorSize), ct);
                    }
                }
                catch (IOException) { readOk = false; }
            }, cancellationToken);
        }
        catch (System.ComponentModel.Win32Exception) { return null; }

        // ffmpeg prints the report even when it failed to run the filter, so a failed run counts as unknown.
        if (!readOk || run.ExitCode != 0) return null;
        return ParseHdcdReport(run.StdErr);
    }

    // The filter ends with "HDCD detected: yes, peak_extend: …" or "HDCD detected: no".
    private static bool? ParseHdcdReport(string ffmpegLog)
    {
        var at = ffmpegLog.LastIndexOf("HDCD detected: ", StringComparison.Ordinal);
        if (at < 0) return null;
        return ffmpegLog.AsSpan(at + "HDCD detected: ".Length).StartsWith("yes");
    }
}
