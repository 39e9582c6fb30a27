/*
 * Lists the DVD-Audio titles of an AUDIO_TS folder from its numbered ATS IFO files and extracts
 * chosen tracks by reading their sectors from the titleset's AOB files. AnalyzeAsync fills
 * ParsedTitleChapters and ParsedMenuTargets, which stay empty or null until it has run. For
 * extraction, each track's sector span is mapped onto the AOB files. Non-LPCM audio is copied to
 * ffmpeg's stdin as an MPEG program stream. LPCM is read in chunks, unpacked to little-endian
 * samples and fed to ffmpeg as raw PCM.
 */
using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Parsers;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Disc.Media;
using LosslessExtract.Disc.Ripping;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// DVD-Audio (AUDIO_TS): titles and their tracks from the ATS_nn_0.IFO files; extraction reads a track's sectors
/// from the titleset's AOB files. LPCM is unpacked here (DVDALPCMExtractor); MLP goes to ffmpeg as a program stream.
/// </summary>
public class DVDAudioExtractor
{
    private readonly FFmpegService _ffmpeg;
    private readonly IsoMountService _isoMount;

    public DVDAudioExtractor(FFmpegService ffmpeg, IsoMountService isoMount)
    {
        _ffmpeg = ffmpeg;
        _isoMount = isoMount;
    }

    public string? MountPoint { get; private set; }

    /// <summary>Tracks of each title of the last analysed disc, keyed by title number.</summary>
    public Dictionary<int, List<DVDIFOParser.ChapterInfo>> ParsedTitleChapters { get; private set; } = new();

    public DvdaMenuTargets? ParsedMenuTargets { get; private set; }

    public async Task<List<AudioStream>> AnalyzeAsync(string sourcePath)
    {
        // When the mount call returns null, the source path itself is used as the disc root.
        MountPoint = await _isoMount.MountIfImageAsync(sourcePath);
        var audioTs = DiscAnalyzer.StructureFolder(MountPoint ?? sourcePath, "AUDIO_TS");
        // Analyze reads files synchronously, so it runs on a thread-pool thread.
        var (streams, chapters) = await Task.Run(() => Analyze(audioTs));
        ParsedTitleChapters = chapters;
        // The audio manager's menu lives in AUDIO_TS.VOB; a disc without it has no menu to show.
        ParsedMenuTargets = new DvdaMenuTargets { HasMenu = File.Exists(Path.Combine(audioTs, "AUDIO_TS.VOB")) };
        return streams;
    }

    public static (List<AudioStream> Streams, Dictionary<int, List<DVDIFOParser.ChapterInfo>> Chapters) Analyze(string audioTsFolder)
    {
        var streams = new List<AudioStream>();
        var chapters = new Dictionary<int, List<DVDIFOParser.ChapterInfo>>();
        // Title numbers continue across titlesets: if titleset 1 yields titles 1 and 2, titleset 2
        // is parsed starting at 3.
        int nextTitle = 1;
        for (int ts = 1; ts <= 99; ts++)
        {
            var ifo = Path.Combine(audioTsFolder, $"ATS_{ts:D2}_0.IFO");
            // Scanning stops at the first missing IFO, so a gap hides every later titleset.
            if (!File.Exists(ifo)) break;
            foreach (var title in DVDIFOParser.ParseAudioTitleset(ifo, ts, nextTitle))
            {
                // The counter advances even for titles skipped below, so numbering stays aligned
                // with the disc.
                nextTitle = title.TitleNumber + 1;
                if (title.Chapters.Count == 0) continue;
                chapters[title.TitleNumber] = title.Chapters;
                // A title that reaches this point has tracks, and its Audio is taken as set.
                var a = title.Audio!;
                // Index counts streams across all titlesets, giving 0, 1, 2 and so on.
                streams.Add(new AudioStream
                {
                    Index = streams.Count,
                    Title = $"Title {title.TitleNumber}",
                    TitleNumber = title.TitleNumber,
                    TitlesetNumber = ts,
                    TitleStreamKey = $"title_{title.TitleNumber}",
                    Duration = title.Duration,
                    Channels = a.Channels,
                    SampleRate = a.SampleRate.ToString(CultureInfo.InvariantCulture),
                    BitDepth = a.BitDepth.ToString(CultureInfo.InvariantCulture),
                    CodecName = a.Codec,
                });
            }
        }
        return (streams, chapters);
    }

    /// <summary>The titleset's AOB files (ATS_nn_1.AOB ...) in order.</summary>
    public static List<string> FindTitlesetAOBFiles(string root, int titleset) =>
        SectorFiles.TitlesetFiles(DiscAnalyzer.StructureFolder(root, "AUDIO_TS"), "ATS", titleset, "AOB");

    public List<(string Path, long FirstSector, long LastSector)> CalculateAOBFileSectorRanges(List<string> aobFiles) => SectorFiles.Ranges(aobFiles);

    public IEnumerable<(string Path, long StartByte, long EndByte)> MapChapterToAOBFiles(DVDIFOParser.ChapterInfo chapter,
        List<(string Path, long FirstSector, long LastSector)> ranges) => SectorFiles.Map(chapter.FirstSector, chapter.LastSector, ranges);

    /// <summary>Extracts the given tracks (in order) of a title as one file, or only their first <paramref name="maxSeconds"/>.</summary>
    public async Task<ExtractionResult> ExtractAsync(string sourcePath, AudioStream stream, IReadOnlyList<DVDIFOParser.ChapterInfo> tracks,
        OutputFormat format, string outputPath, IProgress<double>? progress, CancellationToken cancellationToken, double? maxSeconds = null)
    {
        var root = await _isoMount.MountIfImageAsync(sourcePath) ?? sourcePath;
        // A stream without a titleset number is read from titleset 1.
        var aobs = FindTitlesetAOBFiles(root, stream.TitlesetNumber ?? 1);
        if (aobs.Count == 0) return ExtractionResult.Failed($"No AOB files for titleset {stream.TitlesetNumber}.");
        var ranges = SectorFiles.Ranges(aobs);
        var spans = tracks.Select(t => ((long)t.FirstSector, (long)t.LastSector)).ToList();
        // The summed track time only becomes the Duration of the LPCM stream description below.
        double duration = tracks.Sum(t => t.EndTime - t.StartTime);
        // For any codec but pcm_dvd, ffmpeg demuxes the copied sectors itself and keeps the first
        // audio stream.
        if (stream.CodecName != "pcm_dvd")
            return await OutputTarget.ExtractAsync(_ffmpeg, new[] { "-f", "mpeg", "-i", "pipe:0" }, "0:a:0", null, maxSeconds, format, stream, outputPath,
                progress, cancellationToken, (stdin, ct) => SectorFiles.CopyAsync(spans, ranges, stdin, ct));

        // LPCM: the format is known only from the first packet, so the first chunk is read before ffmpeg starts.
        var chunks = ReadChunks(spans, ranges).GetEnumerator();
        // The enumerator is shared with the feed delegate. The first chunk is consumed here and
        // the rest are consumed inside the loop.
        if (!chunks.MoveNext()) return ExtractionResult.Failed("The track holds no sectors.");
        var (lpcm, first) = DVDALPCMExtractor.ReadPayloads(chunks.Current);
        if (lpcm == null) return ExtractionResult.Failed("No LPCM audio in the track's sectors.");
        // ToLittleEndian unpacks 16 and 24 bits only; told here, before ffmpeg starts, rather than thrown out of the run.
        if (lpcm.BitDepth == 20) return ExtractionResult.Failed("20-bit DVD-Audio LPCM is not supported.");
        // SampleRate is left unset, so OutputTarget cannot parse a rate. A maxSeconds limit
        // therefore becomes -t rather than a sample-accurate atrim. Duration is passed on for
        // ffmpeg's progress.
        var pcmStream = new AudioStream { CodecName = "pcm_s24le", BitDepth = lpcm.BitDepth.ToString(CultureInfo.InvariantCulture), Channels = lpcm.Channels, Duration = duration };
        var input = new[] { "-f", lpcm.BitDepth == 16 ? "s16le" : "s24le", "-ar", lpcm.SampleRate.ToString(CultureInfo.InvariantCulture),
            "-ac", lpcm.Channels.ToString(CultureInfo.InvariantCulture), "-i", "pipe:0" };
        // An MKA request is written as FLAC, so the raw PCM is encoded rather than stream-copied.
        return await OutputTarget.ExtractAsync(_ffmpeg, input, "0:a:0", null, maxSeconds, format == OutputFormat.MKA ? OutputFormat.FLAC : format, pcmStream, outputPath,
            progress, cancellationToken, async (stdin, ct) =>
            {
                // Only whole sample groups are converted; the remainder is carried into the next
                // chunk. For example, with a 12-byte group and 1000 payload bytes, 996 are written
                // and 4 are carried.
                int group = DVDALPCMExtractor.GroupBytes(lpcm);
                var carry = Array.Empty<byte>();
                var payloads = first;
                while (true)
                {
                    var all = carry.Concat(payloads.SelectMany(p => p)).ToArray();
                    int whole = all.Length / group * group;
                    await stdin.WriteAsync(DVDALPCMExtractor.ToLittleEndian(all[..whole], lpcm), ct);
                    carry = all[whole..];
                    // Bytes still carried after the last chunk are not written.
                    if (!chunks.MoveNext()) break;
                    // Later chunks keep only their payloads, so they are unpacked with the first
                    // chunk's format.
                    payloads = DVDALPCMExtractor.ReadPayloads(chunks.Current).Payloads;
                }
            });
    }

    // Sector spans read 512 sectors (1 MiB) at a time.
    private static IEnumerable<byte[]> ReadChunks(List<(long First, long Last)> spans, List<(string Path, long FirstSector, long LastSector)> ranges)
    {
        // Each span yields chunks of at most 512 sectors, so a 1000-sector track gives chunks of
        // 512 and 488. A chunk that crosses an AOB boundary is joined from both files.
        foreach (var (first, last) in spans)
            for (long s = first; s <= last; s += 512)
            {
                var chunk = new List<byte>();
                foreach (var (path, start, end) in SectorFiles.Map(s, Math.Min(last, s + 511), ranges))
                {
                    using var fs = File.OpenRead(path);
                    fs.Position = start;
                    var buffer = new byte[end - start + 1];
                    // A short read leaves the rest of the buffer as zero bytes.
                    fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                    chunk.AddRange(buffer);
                }
                yield return chunk.ToArray();
            }
    }
}
