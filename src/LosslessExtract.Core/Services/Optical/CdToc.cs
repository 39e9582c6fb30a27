using System.Security.Cryptography;
using System.Text;

namespace LosslessExtract.Core.Services.Optical;

/// <summary>One track as the disc's table of contents lists it.</summary>
public sealed record CdTocTrack(int Number, int StartLBA, int Session, byte Control)
{
    /// <summary>Control bit 2 marks a data track.</summary>
    public bool IsAudio => (Control & 0x04) == 0;
}

/// <summary>
/// The table of contents of an audio CD, read from the drive's raw (full) TOC, and the disc IDs
/// worked out from it.
/// </summary>
public sealed class CdToc
{
    // Sector addresses in the TOC count the two-second (150-frame) lead-in; LBA 0 is after it.
    private const int LeadIn = 150;

    public required IReadOnlyList<CdTocTrack> Tracks { get; init; }

    /// <summary>Lead-out of the last session: the end of the disc.</summary>
    public required int LeadOutLBA { get; init; }

    /// <summary>Lead-out of the first session, which holds the audio on an Enhanced CD.</summary>
    public required int AudioSessionLeadOutLBA { get; init; }

    /// <summary>The first LBA after the track: the next track's start, or its session's lead-out.</summary>
    public int EndLBAExclusive(CdTocTrack track)
    {
        var next = Tracks.FirstOrDefault(t => t.Number == track.Number + 1 && t.Session == track.Session);
        if (next != null) return next.StartLBA;
        return track.Session == Tracks[0].Session ? AudioSessionLeadOutLBA : LeadOutLBA;
    }

    /// <summary>
    /// Parses a READ TOC reply in format 0010b (full TOC): a 4-byte header, then 11-byte
    /// descriptors {session, ADR/control, TNO, POINT, MIN, SEC, FRAME, zero, PMIN, PSEC, PFRAME}.
    /// POINT 01-99 gives a track's start, A2 a session's lead-out. Returns null when no track is found.
    /// </summary>
    public static CdToc? ParseFullToc(ReadOnlySpan<byte> reply)
    {
        if (reply.Length < 4) return null;
        var length = Math.Min(reply.Length, 2 + ((reply[0] << 8) | reply[1]));
        var tracks = new List<CdTocTrack>();
        var leadOuts = new SortedDictionary<int, int>();

        for (var i = 4; i + 11 <= length; i += 11)
        {
            var d = reply.Slice(i, 11);
            // Only mode-1 Q (ADR 1) descriptors carry track starts and lead-outs.
            if ((d[1] >> 4) != 1) continue;
            int session = d[0], point = d[3];
            var lba = (d[8] * 60 + d[9]) * 75 + d[10] - LeadIn;
            if (point is >= 1 and <= 99)
                tracks.Add(new CdTocTrack(point, lba, session, (byte)(d[1] & 0x0F)));
            else if (point == 0xA2)
                leadOuts[session] = lba;
        }

        if (tracks.Count == 0 || leadOuts.Count == 0) return null;
        tracks.Sort((a, b) => a.Number.CompareTo(b.Number));
        return new CdToc
        {
            Tracks = tracks,
            LeadOutLBA = leadOuts.Last().Value,
            AudioSessionLeadOutLBA = leadOuts.TryGetValue(tracks[0].Session, out var first) ? first : leadOuts.First().Value,
        };
    }

    /// <summary>
    /// The MusicBrainz disc ID: SHA-1 over the first and last track numbers, the lead-out and 99
    /// track offsets as upper-case hex (offsets counting the lead-in), in MusicBrainz's Base64
    /// alphabet. Only the first session counts, so an Enhanced CD's data track is left out.
    /// </summary>
    public string MusicBrainzDiscId()
    {
        var first = FirstSession();
        var sb = new StringBuilder();
        sb.Append(first[0].Number.ToString("X2")).Append(first[^1].Number.ToString("X2"));
        sb.Append((AudioSessionLeadOutLBA + LeadIn).ToString("X8"));
        for (var n = 1; n <= 99; n++)
        {
            var t = first.FirstOrDefault(x => x.Number == n);
            sb.Append((t == null ? 0 : t.StartLBA + LeadIn).ToString("X8"));
        }
        var hash = SHA1.HashData(Encoding.ASCII.GetBytes(sb.ToString()));
        return Convert.ToBase64String(hash).Replace('+', '.').Replace('/', '_').Replace('=', '-');
    }

    /// <summary>The "toc" argument of MusicBrainz's disc ID lookup: first, last, lead-out, offsets.</summary>
    public string MusicBrainzTocParameter()
    {
        var first = FirstSession();
        return string.Join('+', new[] { first[0].Number, first[^1].Number, AudioSessionLeadOutLBA + LeadIn }
            .Concat(first.Select(t => t.StartLBA + LeadIn)));
    }

    /// <summary>
    /// The CDDB (freedb) disc ID over every track of every session: the digit sums of the
    /// tracks' start seconds mod 255, the playing time in seconds, and the track count.
    /// </summary>
    public uint CddbDiscId()
    {
        var sum = 0;
        foreach (var t in Tracks)
            for (var s = (t.StartLBA + LeadIn) / 75; s > 0; s /= 10) sum += s % 10;
        var seconds = (LeadOutLBA + LeadIn) / 75 - (Tracks[0].StartLBA + LeadIn) / 75;
        return (uint)((sum % 255) << 24 | seconds << 8 | Tracks.Count);
    }

    private List<CdTocTrack> FirstSession() => Tracks.Where(t => t.Session == Tracks[0].Session).ToList();
}

/// <summary>CD-Text of block 0 (the first language) from a READ TOC format 0101b reply.</summary>
public sealed class CdText
{
    public string? AlbumTitle { get; private set; }
    public string? AlbumPerformer { get; private set; }
    public Dictionary<int, string> TrackTitles { get; } = new();
    public Dictionary<int, string> TrackPerformers { get; } = new();

    /// <summary>
    /// Parses 18-byte packs after a 4-byte header: {type, track, sequence, block/char position,
    /// 12 text bytes, CRC}. Texts of one type run on across packs, each ending in a NUL that moves
    /// on to the next track; a lone TAB repeats the previous track's text. Packs whose CRC fails
    /// are dropped, and the texts they break with them. Two-byte (DBCC) blocks are skipped; the
    /// rest is read as ISO 8859-1.
    /// </summary>
    public static CdText? Parse(ReadOnlySpan<byte> reply)
    {
        if (reply.Length < 4) return null;
        var length = Math.Min(reply.Length, 2 + ((reply[0] << 8) | reply[1]));
        var runs = new List<(byte Type, int Track, int Position, List<byte> Bytes)>();
        var dropped = false;

        for (var i = 4; i + 18 <= length; i += 18)
        {
            var p = reply.Slice(i, 18);
            if (Crc16(p[..16]) != (ushort)~((p[16] << 8) | p[17])) { dropped = true; continue; }
            var type = p[0];
            if (type is not (0x80 or 0x81) || (p[3] & 0x70) != 0 || (p[3] & 0x80) != 0) continue;
            // After a dropped pack the next good pack starts a run of its own at its own track number
            // and character position, instead of running on from the text the drop broke.
            if (dropped || runs.Count == 0 || runs[^1].Type != type)
                runs.Add((type, p[1] & 0x7F, p[3] & 0x0F, new List<byte>()));
            dropped = false;
            runs[^1].Bytes.AddRange(p.Slice(4, 12).ToArray());
        }
        if (runs.Count == 0) return null;

        var text = new CdText();
        foreach (var run in runs)
        {
            var strings = Encoding.Latin1.GetString(run.Bytes.ToArray()).Split('\0');
            string? previous = null;
            // The last piece follows the final NUL: padding, or the head of a text whose tail was
            // dropped. A run starting at a character position above 0 begins with the tail of a text
            // whose head was dropped. Neither is a whole text.
            for (var k = run.Position > 0 ? 1 : 0; k < strings.Length - 1; k++)
            {
                var value = strings[k] == "\t" ? previous : strings[k].Trim();
                previous = value;
                if (string.IsNullOrEmpty(value)) continue;
                var track = run.Track + k;
                if (run.Type == 0x80)
                {
                    if (track == 0) text.AlbumTitle = value; else text.TrackTitles[track] = value;
                }
                else
                {
                    if (track == 0) text.AlbumPerformer = value; else text.TrackPerformers[track] = value;
                }
            }
        }
        return text;
    }

    // CRC-16/CCITT (x^16 + x^12 + x^5 + 1, initial 0) as the CD-Text pack CRC uses it; the disc stores it inverted.
    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
