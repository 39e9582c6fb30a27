using System.Buffers.Binary;
using System.Text;
using LosslessExtract.Disc.Ripping;

namespace LosslessExtract.Core.Parsers;

/// <summary>
/// Reads DVD IFO files. DVD-Video: VIDEO_TS.IFO's title table (TT_SRPT) and each VTS_nn_0.IFO's chapter table
/// (VTS_PTT_SRPT), program chains (VTS_PGCI: program map, cell playback times and sectors) and audio attributes.
/// DVD-Audio: ATS_nn_0.IFO's title table (ATS_PGCI, the second sector) with tracks' PTS times and sector ranges.
/// All numbers are big-endian; sector numbers are relative to the first title VOB/AOB of the titleset.
/// </summary>
public static class DVDIFOParser
{
    public const int SectorSize = 2048;

    public sealed class ChapterInfo
    {
        public int ChapterNumber { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public uint FirstSector { get; set; }
        public uint LastSector { get; set; }
    }

    public sealed class AudioAttributes
    {
        /// <summary>"ac3", "dts", "pcm_dvd", "mp2"; DVD-Audio: "pcm_dvd" or "mlp".</summary>
        public string Codec { get; init; } = "";
        public int Channels { get; init; }
        public int SampleRate { get; init; }
        public int BitDepth { get; init; }
        public string? Language { get; init; }
        /// <summary>The substream id in the program stream: 0x80+n AC-3, 0x88+n DTS, 0xA0+n LPCM, 0xC0+n MPEG audio.</summary>
        public int StreamId { get; init; }
    }

    public sealed class Title
    {
        public int TitleNumber { get; init; }
        public int TitlesetNumber { get; init; }
        public double Duration => Chapters.Count == 0 ? 0 : Chapters[^1].EndTime;
        public List<ChapterInfo> Chapters { get; } = new();
        public List<AudioAttributes> Audio { get; } = new();
    }

    /// <summary>The titles of a VIDEO_TS folder, in the order of VIDEO_TS.IFO's title table.</summary>
    public static List<Title> ParseVideoTs(string videoTsFolder)
    {
        var vmg = File.ReadAllBytes(Path.Combine(videoTsFolder, "VIDEO_TS.IFO"));
        if (Encoding.ASCII.GetString(vmg, 0, 12) != "DVDVIDEO-VMG") throw new InvalidDataException("VIDEO_TS.IFO is not a video manager.");
        int tt = (int)U32(vmg, 0xC4) * SectorSize;
        int titleCount = U16(vmg, tt);
        var titlesets = new Dictionary<int, byte[]>();
        var titles = new List<Title>();
        for (int i = 0; i < titleCount; i++)
        {
            int e = tt + 8 + i * 12;
            int vts = vmg[e + 6], vtsTitle = vmg[e + 7];
            if (!titlesets.TryGetValue(vts, out var ifo))
            {
                var path = Path.Combine(videoTsFolder, $"VTS_{vts:D2}_0.IFO");
                if (!File.Exists(path)) continue;
                titlesets[vts] = ifo = File.ReadAllBytes(path);
            }
            var title = new Title { TitleNumber = i + 1, TitlesetNumber = vts };
            ReadVtsTitle(ifo, vtsTitle, title);
            titles.Add(title);
        }
        return titles;
    }

    private static void ReadVtsTitle(byte[] ifo, int vtsTitle, Title title)
    {
        if (Encoding.ASCII.GetString(ifo, 0, 12) != "DVDVIDEO-VTS") throw new InvalidDataException("Not a video titleset IFO.");
        int ptt = (int)U32(ifo, 0xC8) * SectorSize, pgci = (int)U32(ifo, 0xCC) * SectorSize;
        int pttTitles = U16(ifo, ptt);
        if (vtsTitle < 1 || vtsTitle > pttTitles) return;
        int from = ptt + (int)U32(ifo, ptt + 8 + (vtsTitle - 1) * 4);
        int to = vtsTitle < pttTitles ? ptt + (int)U32(ifo, ptt + 8 + vtsTitle * 4) : ptt + (int)U32(ifo, ptt + 4) + 1;

        int audioCount = Math.Min(8, (int)U16(ifo, 0x202));
        for (int n = 0; n < audioCount; n++)
        {
            int a = 0x204 + n * 8;
            int mode = ifo[a] >> 5;
            var (codec, id) = mode switch { 0 => ("ac3", 0x80), 6 => ("dts", 0x88), 4 => ("pcm_dvd", 0xA0), _ => ("mp2", 0xC0) };
            var lang = ifo[a + 2] != 0 ? Encoding.ASCII.GetString(ifo, a + 2, 2) : null;
            title.Audio.Add(new AudioAttributes
            {
                Codec = codec,
                StreamId = id + n,
                Channels = (ifo[a + 1] & 7) + 1,
                SampleRate = ((ifo[a + 1] >> 4) & 3) == 1 ? 96000 : 48000,
                BitDepth = codec == "pcm_dvd" ? ((ifo[a + 1] >> 6) switch { 1 => 20, 2 => 24, _ => 16 }) : 0,
                Language = lang,
            });
        }

        double time = 0;
        for (int p = from, number = 1; p + 4 <= to; p += 4, number++)
        {
            int pgcn = U16(ifo, p), pgn = U16(ifo, p + 2);
            if (pgcn < 1 || pgcn > U16(ifo, pgci)) break;
            int pgc = pgci + (int)U32(ifo, pgci + 8 + (pgcn - 1) * 8 + 4);
            int programs = ifo[pgc + 2], cells = ifo[pgc + 3];
            int map = pgc + U16(ifo, pgc + 0xE6), playback = pgc + U16(ifo, pgc + 0xE8);
            if (pgn < 1 || pgn > programs) break;
            int firstCell = ifo[map + pgn - 1];
            int lastCell = pgn < programs ? ifo[map + pgn] - 1 : cells;
            double duration = 0;
            for (int c = firstCell; c <= lastCell; c++) duration += BcdTime(ifo, playback + (c - 1) * 24 + 4);
            title.Chapters.Add(new ChapterInfo
            {
                ChapterNumber = number,
                StartTime = time,
                EndTime = time + duration,
                FirstSector = U32(ifo, playback + (firstCell - 1) * 24 + 8),
                LastSector = U32(ifo, playback + (lastCell - 1) * 24 + 20),
            });
            time += duration;
        }
    }

    // Playback time: hours, minutes, seconds in BCD, then frames in BCD with the frame rate in the top two bits.
    private static double BcdTime(byte[] b, int p)
    {
        static int Bcd(int v) => (v >> 4) * 10 + (v & 0xF);
        double fps = (b[p + 3] >> 6) == 1 ? 25 : 29.97;
        return Bcd(b[p]) * 3600 + Bcd(b[p + 1]) * 60 + Bcd(b[p + 2]) + Bcd(b[p + 3] & 0x3F) / fps;
    }

    public sealed class AudioTitle
    {
        public int TitleNumber { get; init; }
        public int TitlesetNumber { get; init; }
        public double Duration { get; init; }
        /// <summary>One chapter per track.</summary>
        public List<ChapterInfo> Chapters { get; } = new();
        public AudioAttributes? Audio { get; set; }
    }

    /// <summary>
    /// The titles of one DVD-Audio titleset (ATS_nn_0.IFO). The second sector holds the title table: a count, then
    /// per title an 8-byte entry whose last 4 bytes point at the title record. A title record holds the track count,
    /// the length in 90 kHz PTS ticks, the offset of its sector table, then per track a 20-byte record (PTS start and
    /// length) and per track a 12-byte sector record (first and last sector).
    /// </summary>
    public static List<AudioTitle> ParseAudioTitleset(string atsIfoPath, int titlesetNumber, int firstTitleNumber = 1)
    {
        var ifo = File.ReadAllBytes(atsIfoPath);
        if (Encoding.ASCII.GetString(ifo, 0, 12) != "DVDAUDIO-ATS") throw new InvalidDataException("Not an audio titleset IFO.");
        int table = SectorSize;
        int count = U16(ifo, table);
        var titles = new List<AudioTitle>();
        for (int i = 0; i < count; i++)
        {
            int rec = table + (int)U32(ifo, table + 8 + i * 8 + 4);
            int tracks = ifo[rec + 2];
            var title = new AudioTitle
            {
                TitleNumber = firstTitleNumber + i,
                TitlesetNumber = titlesetNumber,
                Duration = U32(ifo, rec + 4) / 90000.0,
                Audio = AudioFormat(ifo, 256 + Math.Min(i, 7) * 16),
            };
            int sectors = rec + U16(ifo, rec + 0x0A);
            for (int t = 0; t < tracks; t++)
            {
                int tr = rec + 0x10 + t * 20;
                double start = U32(ifo, tr + 4) / 90000.0, length = U32(ifo, tr + 8) / 90000.0;
                title.Chapters.Add(new ChapterInfo
                {
                    ChapterNumber = t + 1,
                    StartTime = start - U32(ifo, rec + 0x10 + 4) / 90000.0,
                    EndTime = start - U32(ifo, rec + 0x10 + 4) / 90000.0 + length,
                    FirstSector = U32(ifo, sectors + t * 12 + 4),
                    LastSector = U32(ifo, sectors + t * 12 + 8),
                });
            }
            titles.Add(title);
        }
        return titles;
    }

    // Audio format record: 2 bytes (0x0100 for MLP), then group-1 bits and rate in the high nibbles, and the channel
    // assignment.
    private static AudioAttributes AudioFormat(byte[] ifo, int p)
    {
        bool mlp = ifo[p] == 0x01;
        var format = DVDALPCMExtractor.ReadFormat(ifo, p + 2);
        return new AudioAttributes
        {
            Codec = mlp ? "mlp" : "pcm_dvd",
            StreamId = mlp ? 0xA1 : 0xA0,
            BitDepth = format.BitDepth,
            SampleRate = format.SampleRate,
            Channels = format.Channels,
        };
    }

    private static ushort U16(byte[] b, int p) => p + 2 <= b.Length ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p)) : (ushort)0;
    private static uint U32(byte[] b, int p) => p + 4 <= b.Length ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p)) : 0;
}
