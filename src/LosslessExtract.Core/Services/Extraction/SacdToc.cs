/*
 * Parses the Scarletbook tables of an SACD image into album text, a creation date, a hybrid flag
 * and up to two audio areas with their tracks. Read checks the Master TOC signature, fills the
 * disc fields from fixed offsets and then from the text sector after it, and calls ReadArea for
 * each area whose start and size are non-zero. ReadArea loads the whole area TOC into one buffer
 * and scans its later sectors by their eight-byte signature to fill the track tables. Every read
 * sets Stream.Position, so the stream must be seekable.
 */
using System.Buffers.Binary;
using System.Text;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// The Scarletbook tables of an SACD image: the Master TOC (sector 510) with its text sector, and each area's TOC
/// (TWOCHTOC / MULCHTOC) with its track lists (SACDTRL1 sectors, SACDTRL2 times) and track text (SACDTTxt).
/// All numbers on the disc are big-endian; sectors are 2048 bytes.
/// </summary>
public sealed class SacdToc
{
    public const int SectorSize = 2048;
    public const int MasterTocSector = 510;
    public const int FramesPerSecond = 75;

    public string? AlbumTitle { get; private set; }
    public string? AlbumArtist { get; private set; }
    public string? DiscTitle { get; private set; }
    public string? DiscArtist { get; private set; }
    public string? AlbumCatalogNumber { get; private set; }
    public string? DiscCatalogNumber { get; private set; }
    /// <summary>Disc date as yyyy-MM-dd (or yyyy-MM / yyyy when the rest is zero); null when not set.</summary>
    public string? CreationDate { get; private set; }
    public bool Hybrid { get; private set; }
    public List<SacdArea> Areas { get; } = new();

    public static bool HasMasterToc(Stream stream)
    {
        // An image shorter than 511 whole sectors (1,046,528 bytes) cannot hold sector 510, so the
        // signature is never read.
        if (stream.Length < (MasterTocSector + 1) * (long)SectorSize) return false;
        var id = new byte[8];
        stream.Position = MasterTocSector * (long)SectorSize;
        return stream.ReadAtLeast(id, 8, false) == 8 && Encoding.ASCII.GetString(id) == "SACDMTOC";
    }

    public static SacdToc Read(string isoPath)
    {
        using var fs = File.OpenRead(isoPath);
        return Read(fs);
    }

    public static SacdToc Read(Stream stream)
    {
        var master = ReadSectors(stream, MasterTocSector, 1);
        if (Ascii(master, 0, 8) != "SACDMTOC") throw new InvalidDataException("Not an SACD image: no Master TOC at sector 510.");
        var toc = new SacdToc
        {
            AlbumCatalogNumber = Text(master, 24, 16),
            DiscCatalogNumber = Text(master, 88, 16),
            Hybrid = (master[80] & 0x80) != 0,
        };
        // The year is a big-endian 16-bit value and the month and day are single bytes; for
        // example 2003, 7, 0 gives "2003-07", and a zero year gives null whatever follows.
        int year = BinaryPrimitives.ReadUInt16BigEndian(master.AsSpan(120)), month = master[122], day = master[123];
        toc.CreationDate = year == 0 ? null : month == 0 ? $"{year:D4}" : day == 0 ? $"{year:D4}-{month:D2}" : $"{year:D4}-{month:D2}-{day:D2}";

        // The first text channel follows the Master TOC; its fields are offsets from the sector's start.
        var text = ReadSectors(stream, MasterTocSector + 1, 1);
        if (Ascii(text, 0, 8) == "SACDText")
        {
            // Each field holds a 16-bit offset into the text sector, and zero means the string is
            // absent.
            string? At(int field) { int pos = BinaryPrimitives.ReadUInt16BigEndian(text.AsSpan(field)); return pos == 0 ? null : CString(text, pos); }
            toc.AlbumTitle = At(16);
            toc.AlbumArtist = At(18);
            toc.DiscTitle = At(32);
            toc.DiscArtist = At(34);
        }

        for (int i = 0; i < 2; i++)
        {
            // Area i takes its start sector from offset 64 or 72 and its size from 84 or 86; a
            // zero in either skips that slot, and ReadArea returning null drops it.
            var start = BinaryPrimitives.ReadUInt32BigEndian(master.AsSpan(64 + i * 8));
            var size = BinaryPrimitives.ReadUInt16BigEndian(master.AsSpan(84 + i * 2));
            if (start == 0 || size == 0) continue;
            var area = ReadArea(stream, start, size);
            if (area != null) toc.Areas.Add(area);
        }
        return toc;
    }

    private static SacdArea? ReadArea(Stream stream, uint start, int size)
    {
        var data = ReadSectors(stream, start, size);
        var id = Ascii(data, 0, 8);
        if (id != "TWOCHTOC" && id != "MULCHTOC") return null;
        var area = new SacdArea
        {
            Name = id == "TWOCHTOC" ? "2CH" : "MCH",
            SampleRate = 44100 * 64 * Math.Max(1, data[20] / 4),
            FrameFormat = data[21] & 0x0F,
            ChannelCount = data[32],
            TrackOffset = data[68],
        };
        int trackCount = data[69];
        // Numbers continue from TrackOffset, so an offset of 0 with three tracks gives 1, 2 and 3.
        var tracks = Enumerable.Range(0, trackCount).Select(i => new SacdTrack { Number = area.TrackOffset + i + 1 }).ToList();

        // The TOC's other parts each start a sector, named by their first eight bytes.
        for (int sector = 1; sector < size; sector++)
        {
            // Sector 0 is the area header, so the scan starts at sector 1.
            int p = sector * SectorSize;
            switch (Ascii(data, p, 8))
            {
                case "SACDTRL1":
                    for (int i = 0; i < trackCount; i++)
                    {
                        tracks[i].StartSector = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 8 + i * 4));
                        // The lengths table follows 255 four-byte start entries, that is 1,020
                        // bytes after the first table.
                        tracks[i].LengthSectors = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 8 + 255 * 4 + i * 4));
                    }
                    break;
                case "SACDTRL2":
                    for (int i = 0; i < trackCount; i++)
                        tracks[i].DurationSeconds = TimeCode(data, p + 8 + 255 * 4 + i * 4);
                    break;
                // Once any track has a title, later text sectors are ignored.
                case "SACDTTxt" when tracks.All(t => t.Title == null):
                    for (int i = 0; i < trackCount; i++)
                    {
                        int pos = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p + 8 + i * 2));
                        // Item offsets count from the start of the text sector, and zero means the
                        // track has no text.
                        if (pos > 0) ReadTrackText(data, p + pos, tracks[i]);
                    }
                    break;
            }
        }
        area.Tracks.AddRange(tracks);
        return area;
    }

    // A track's text: a count of items, then (after 4 bytes) items of type byte, one padding byte and a
    // zero-terminated string, each followed by zero padding.
    private static void ReadTrackText(byte[] data, int p, SacdTrack track)
    {
        int count = data[p];
        p += 4;
        for (int j = 0; j < count && p < data.Length; j++)
        {
            int type = data[p];
            p += 2;
            var value = CString(data, p);
            if (type == 1) track.Title = value;
            while (p < data.Length && data[p] != 0) p++;
            while (p < data.Length && data[p] == 0) p++;
        }
    }

    /// <summary>
    /// Minutes, seconds and 1/75-second frames; for example 3, 25, 30 gives 180 + 25 + 0.4 = 205.4
    /// seconds.
    /// </summary>
    private static double TimeCode(byte[] data, int p) => data[p] * 60 + data[p + 1] + data[p + 2] / (double)FramesPerSecond;

    internal static byte[] ReadSectors(Stream stream, long sector, int count)
    {
        var buffer = new byte[count * SectorSize];
        stream.Position = sector * SectorSize;
        // A short read leaves the rest of the buffer zero, so a truncated image yields failed
        // signature checks instead of an exception.
        stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return buffer;
    }

    private static string Ascii(byte[] data, int offset, int length) =>
        offset + length <= data.Length ? Encoding.ASCII.GetString(data, offset, length) : "";

    private static string? Text(byte[] data, int offset, int length)
    {
        // Fixed-width fields are padded with zeros or spaces; a field of only padding becomes
        // null.
        var s = Encoding.Latin1.GetString(data, offset, length).TrimEnd('\0', ' ');
        return s.Length == 0 ? null : s;
    }

    private static string? CString(byte[] data, int offset)
    {
        if (offset >= data.Length) return null;
        // Reads up to the first zero byte, or to the end of the buffer when there is none.
        int end = Array.IndexOf(data, (byte)0, offset);
        var s = Encoding.Latin1.GetString(data, offset, (end < 0 ? data.Length : end) - offset).Trim();
        return s.Length == 0 ? null : s;
    }
}

public sealed class SacdArea
{
    /// <summary>"2CH" for the stereo area, "MCH" for the multichannel one.</summary>
    public string Name { get; init; } = "2CH";
    public int ChannelCount { get; init; }
    public int SampleRate { get; init; }
    /// <summary>0 = DST coded, 2 and 3 = plain DSD.</summary>
    public int FrameFormat { get; init; }
    public bool IsDst => FrameFormat == 0;
    public int TrackOffset { get; init; }
    public List<SacdTrack> Tracks { get; } = new();
    /// <summary>Bytes of one plain-DSD frame (1/75 s) for all channels.</summary>
    public int FrameBytes => SampleRate / 8 / SacdToc.FramesPerSecond * ChannelCount;
}

public sealed class SacdTrack
{
    public int Number { get; init; }
    public uint StartSector { get; set; }
    public uint LengthSectors { get; set; }
    public double DurationSeconds { get; set; }
    public string? Title { get; set; }
}
