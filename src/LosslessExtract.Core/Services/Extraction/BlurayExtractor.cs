using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Disc.Media;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// Blu-ray (BDMV): titles are the playlists (BDMV/PLAYLIST/*.mpls) with their play items (clips with IN/OUT times),
/// audio streams (STN table) and chapter marks; extraction concatenates the play items' clip spans with ffmpeg.
/// </summary>
public class BlurayExtractor
{
    private const double Ticks = 45000.0;
    // Playlists shorter than this are menus, logos and trailers.
    private const double MinTitleSeconds = 60;

    private readonly FFmpegService _ffmpeg;
    private readonly IsoMountService _isoMount;

    public BlurayExtractor(FFmpegService ffmpeg, IsoMountService isoMount)
    {
        _ffmpeg = ffmpeg;
        _isoMount = isoMount;
    }

    /// <summary>Drive the last analysed image was mounted on; null for folders.</summary>
    public string? MountPoint { get; private set; }

    public async Task<BlurayAnalysis> AnalyzeWithChaptersAsync(string sourcePath)
    {
        MountPoint = await _isoMount.MountIfImageAsync(sourcePath);
        var bdmv = DiscAnalyzer.StructureFolder(MountPoint ?? sourcePath, "BDMV");
        var analysis = await Task.Run(() => Analyze(bdmv));
        // Refine each title's streams with what ffprobe reads from its first clip (channel count, bit depth).
        var probed = new Dictionary<string, FFmpegService.ProbeResult?>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in analysis.Streams)
        {
            if (s.SourceM2TSPath == null || !File.Exists(s.SourceM2TSPath)) continue;
            if (!probed.TryGetValue(s.SourceM2TSPath, out var probe))
            {
                try { probe = await _ffmpeg.ProbeAsync(s.SourceM2TSPath); } catch (InvalidOperationException) { probe = null; }
                probed[s.SourceM2TSPath] = probe;
            }
            var i = probe?.AudioIndexOf(Pid(s)) ?? -1;
            if (i < 0) continue;
            var p = probe!.AudioStreams[i];
            s.Channels = p.Channels;
            s.ChannelLayout = p.ChannelLayout;
            s.BitDepth = p.BitDepth;
            s.SampleRate = p.SampleRate ?? s.SampleRate;
        }
        return analysis;
    }

    /// <summary>Titles of a BDMV folder: one per distinct playlist of at least a minute, numbered in file order.</summary>
    public static BlurayAnalysis Analyze(string bdmvFolder)
    {
        var result = new BlurayAnalysis { DiscMenu = ReadDiscMenu(bdmvFolder) };
        var seen = new HashSet<string>();
        int titleNumber = 0;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(bdmvFolder, "PLAYLIST"), "*.mpls").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            Playlist playlist;
            try { playlist = ParsePlaylist(File.ReadAllBytes(file)); }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException) { continue; }
            if (playlist.Duration < MinTitleSeconds || playlist.Items.Count == 0) continue;
            // The same clips in the same order (a copy-protection maze) is one title.
            if (!seen.Add(string.Join(",", playlist.Items.Select(i => $"{i.ClipId}:{i.InTime}:{i.OutTime}")))) continue;
            titleNumber++;
            var name = Path.GetFileName(file);
            result.ChaptersByTitle[titleNumber] = playlist.Chapters;
            foreach (var a in playlist.Audio)
                result.Streams.Add(new AudioStream
                {
                    Index = result.Streams.Count,
                    Title = name + (a.Language != null ? $" ({a.Language})" : ""),
                    TitleNumber = titleNumber,
                    TitleIndex = titleNumber,
                    TitleStreamKey = $"{name}_0x{a.Pid:x4}",
                    Duration = playlist.Duration,
                    Channels = a.Channels,
                    SampleRate = a.SampleRate.ToString(CultureInfo.InvariantCulture),
                    CodecName = a.Codec,
                    SourceM2TSPath = Path.Combine(bdmvFolder, "STREAM", playlist.Items[0].ClipId + ".m2ts"),
                });
        }
        return result;
    }

    /// <summary>Extracts a title's stream, whole or over a span of playlist time (a chapter or run of chapters).</summary>
    public async Task<ExtractionResult> ExtractAsync(string sourcePath, AudioStream stream, double? start, double? duration, OutputFormat format,
        string outputPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var bdmv = DiscAnalyzer.StructureFolder(await _isoMount.MountIfImageAsync(sourcePath) ?? sourcePath, "BDMV");
        var mpls = stream.TitleStreamKey?.Split('_')[0] ?? "";
        var playlist = ParsePlaylist(await File.ReadAllBytesAsync(Path.Combine(bdmv, "PLAYLIST", mpls), cancellationToken));
        var span = duration ?? playlist.Duration - (start ?? 0);
        if (!OutputTarget.IsCopy(format, stream))
        {
            // The concat demuxer keeps each packet that starts before an item's OUT, so a decoded title joins its play items
            // in a filter graph: each clip's stream (by PID) trimmed on the clip's own time line to exactly its IN-OUT samples.
            var graph = string.Concat(playlist.Items.Select((item, k) => $"amovie={GraphQuote(Path.Combine(bdmv, "STREAM", item.ClipId + ".m2ts"))}:s=#0x{Pid(stream):x}," +
                $"atrim=start={OutputTarget.Seconds(item.InTime / Ticks)}:end={OutputTarget.Seconds(item.OutTime / Ticks)},asetpts=PTS-STARTPTS[p{k}];"))
                + string.Concat(playlist.Items.Select((_, k) => $"[p{k}]")) + $"concat=n={playlist.Items.Count}:v=0:a=1";
            return await OutputTarget.ExtractAsync(_ffmpeg, new[] { "-f", "lavfi", "-i", graph }, "0:a:0", start, span, format, stream, outputPath, progress, cancellationToken);
        }
        var list = Path.Combine(Path.GetTempPath(), $"bd_{Guid.NewGuid():N}.txt");
        var text = new StringBuilder("ffconcat version 1.0\n");
        foreach (var item in playlist.Items)
        {
            var clip = Path.Combine(bdmv, "STREAM", item.ClipId + ".m2ts").Replace("'", "'\\''");
            text.Append($"file '{clip}'\n");
            text.Append(CultureInfo.InvariantCulture, $"inpoint {item.InTime / Ticks}\noutpoint {item.OutTime / Ticks}\n");
        }
        await File.WriteAllTextAsync(list, text.ToString(), cancellationToken);
        try
        {
            // The concat demuxer drops stream ids, so the PID is turned into the stream's place among the first clip's audio.
            var first = await _ffmpeg.ProbeAsync(Path.Combine(bdmv, "STREAM", playlist.Items[0].ClipId + ".m2ts"), cancellationToken);
            var audioIndex = Math.Max(0, first.AudioIndexOf(Pid(stream)));
            return await OutputTarget.ExtractAsync(_ffmpeg, new[] { "-f", "concat", "-safe", "0", "-i", list }, $"0:a:{audioIndex}",
                start, span, format, stream, outputPath, progress, cancellationToken);
        }
        finally { File.Delete(list); }
    }

    // A filter graph's option value: quoted for the filter's options, then escaped for the graph.
    private static string GraphQuote(string s) => Regex.Replace("'" + s.Replace("'", @"'\''") + "'", @"[\\'\[\],;]", @"\$0");

    private static int Pid(AudioStream s) =>
        int.TryParse(s.TitleStreamKey?.Split("_0x").LastOrDefault(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var pid) ? pid : 0x1100;

    public sealed class Playlist
    {
        public List<PlayItem> Items { get; } = new();
        public List<(int Pid, string Codec, int Channels, int SampleRate, string? Language)> Audio { get; } = new();
        public List<ChapterInfo> Chapters { get; } = new();
        public double Duration => Items.Sum(i => (i.OutTime - i.InTime) / Ticks);
    }

    public sealed record PlayItem(string ClipId, uint InTime, uint OutTime);

    /// <summary>
    /// Parses an MPLS file: header ("MPLS", version, PlayList and PlayListMark addresses), the PlayList's play items
    /// (clip name, IN/OUT time in 45 kHz ticks, STN table) and the entry marks that are the chapters.
    /// </summary>
    public static Playlist ParsePlaylist(byte[] b)
    {
        if (Encoding.ASCII.GetString(b, 0, 4) != "MPLS") throw new InvalidDataException("Not an MPLS playlist.");
        var result = new Playlist();
        int pl = (int)U32(b, 8), marks = (int)U32(b, 12);
        int items = U16(b, pl + 6);
        int p = pl + 10;
        for (int i = 0; i < items; i++)
        {
            int length = U16(b, p);
            int item = p + 2;
            var clip = Encoding.ASCII.GetString(b, item, 5);
            bool multiAngle = (U16(b, item + 9) & 0x10) != 0;
            result.Items.Add(new PlayItem(clip, U32(b, item + 12), U32(b, item + 16)));
            if (i == 0) ReadStnAudio(b, item + 32 + (multiAngle ? 2 + (b[item + 32] - 1) * 10 : 0), result);
            p = item + length;
        }

        // Chapter marks: their time is in the clip's time line; place it on the playlist's.
        var offsets = new List<double>();
        double acc = 0;
        foreach (var it in result.Items) { offsets.Add(acc); acc += (it.OutTime - it.InTime) / Ticks; }
        int count = U16(b, marks + 4);
        var starts = new List<(double Start, int Item)>();
        for (int m = 0; m < count; m++)
        {
            int mk = marks + 6 + m * 14;
            if (b[mk + 1] != 1) continue; // entry marks only
            int ref_ = U16(b, mk + 2);
            if (ref_ >= result.Items.Count) continue;
            starts.Add((offsets[ref_] + (U32(b, mk + 4) - result.Items[ref_].InTime) / Ticks, ref_));
        }
        for (int c = 0; c < starts.Count; c++)
        {
            var (start, itemIndex) = starts[c];
            var it = result.Items[itemIndex];
            result.Chapters.Add(new ChapterInfo
            {
                Index = c,
                ChapterNumber = c + 1,
                Title = $"Chapter {c + 1}",
                StartTime = start,
                EndTime = c + 1 < starts.Count ? starts[c + 1].Start : acc,
                ClipId = it.ClipId,
                ClipRef = it.ClipId + ".m2ts",
                ClipPlaylistOffset = offsets[itemIndex],
                ClipInTime = it.InTime / Ticks,
                ClipDuration = (it.OutTime - it.InTime) / Ticks,
            });
        }
        return result;
    }

    // STN table: length, reserved, stream counts (video, audio, ...), then per stream an entry (length-prefixed, PID
    // after the type byte for main-clip streams) and attributes (length, coding type, format/rate, language).
    private static void ReadStnAudio(byte[] b, int stn, Playlist result)
    {
        int video = b[stn + 4], audio = b[stn + 5];
        int p = stn + 16;
        for (int s = 0; s < video + audio; s++)
        {
            int entry = p, pid = U16(b, entry + 2);
            int attr = entry + 1 + b[entry];
            if (s >= video)
            {
                int coding = b[attr + 1];
                int format = b[attr + 2] >> 4, rate = b[attr + 2] & 0xF;
                result.Audio.Add((pid, coding switch
                {
                    0x80 => "pcm_bluray", 0x81 => "ac3", 0x83 => "truehd", 0x84 or 0xA1 => "eac3", _ => "dts"
                }, format switch { 1 => 1, 3 => 2, _ => 6 }, rate switch { 4 => 96000, 5 => 192000, _ => 48000 },
                Encoding.ASCII.GetString(b, attr + 3, 3).Trim('\0') is { Length: 3 } lang ? lang : null));
            }
            p = attr + 1 + b[attr];
        }
    }

    // index.bdmv: the Top Menu object (after First Playback in the Indexes table) is HDMV (1) or BD-J (2); an HDMV
    // top menu with id 0xFFFF is none.
    private static DiscMenuInfo ReadDiscMenu(string bdmv)
    {
        var index = Path.Combine(bdmv, "index.bdmv");
        if (!File.Exists(index)) return new DiscMenuInfo();
        var b = File.ReadAllBytes(index);
        if (b.Length < 40 || Encoding.ASCII.GetString(b, 0, 4) != "INDX") return new DiscMenuInfo();
        int top = (int)U32(b, 8) + 4 + 12;
        if (top + 12 > b.Length) return new DiscMenuInfo();
        int type = b[top] >> 6;
        return new DiscMenuInfo { IsBdj = type == 2, HasMenu = type == 2 || (type == 1 && U16(b, top + 6) != 0xFFFF) };
    }

    private static ushort U16(byte[] b, int p) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p));
    private static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
}

public sealed class BlurayAnalysis
{
    public List<AudioStream> Streams { get; } = new();
    public Dictionary<int, List<ChapterInfo>> ChaptersByTitle { get; } = new();
    public DiscMenuInfo? DiscMenu { get; init; }
}

public sealed class DiscMenuInfo
{
    public bool HasMenu { get; init; }
    public bool IsBdj { get; init; }
}
