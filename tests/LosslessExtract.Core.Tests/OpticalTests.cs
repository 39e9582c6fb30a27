using System.Net;
using System.Security.Cryptography;
using System.Text;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Disc.Optical;

namespace LosslessExtract.Core.Tests;

public class OpticalTests
{
    [Fact]
    public void DiscIdsFromOneTableOfContents()
    {
        // ARver's three-track disc: tracks of 75258, 54815 and 205880 sectors.
        var toc = new CdToc
        {
            Tracks = [new(1, 0, 1, 0), new(2, 75258, 1, 0), new(3, 130073, 1, 0)],
            LeadOutLBA = 335953,
            AudioSessionLeadOutLBA = 335953,
        };

        // CDDB 0x19117f03 ends in 03 tracks, and its 0x117f is 4479 seconds, from 335953 / 75
        // floored.
        Assert.Equal("dUmct3Sk4dAt1a98qUKYKC0ZjYU-", toc.MusicBrainzDiscId());
        Assert.Equal(0x19117f03u, toc.CddbDiscId());
        // AccurateRip 00084264 is 0 + 75258 + 130073 + 335953 = 541284. 001cc184 is 1·1 + 75258·2
        // + 130073·3 + 335953·4 = 1884548.
        Assert.Equal("003-00084264-001cc184-19117f03", AccurateRipTOC.FromToc(toc)!.ToString());
    }

    [Fact]
    public async Task EnhancedCdTocAndCdTextFromRawReadTocReplies()
    {
        // Session 1: one audio track and its lead-out; session 2: a data track at the standard
        // 11,400-sector gap, and the disc's lead-out.
        var fullToc = Reply(
            Descriptor(1, 0x10, 0xA0, 0, first: 1), Descriptor(1, 0x10, 0xA1, 0, first: 1),
            Descriptor(1, 0x10, 0xA2, 90778), Descriptor(1, 0x10, 1, 0),
            Descriptor(2, 0x14, 0xA0, 0, first: 2), Descriptor(2, 0x14, 0xA1, 0, first: 2),
            Descriptor(2, 0x14, 0xA2, 266899), Descriptor(2, 0x14, 2, 102178));
        // Pack type 0x80 carries titles and 0x81 performers, album text first and then one string
        // per track.
        var cdText = Reply(Packs(0x80, "Album Title\0Song One\0").Concat(Packs(0x81, "Album Artist\0Singer\0")).ToArray());
        var drive = new FakeDrive(fullToc, cdText, pcm: []);
        // MusicBrainz does not know the disc, so the names come from CD-Text.
        var musicBrainz = new MusicBrainzService(new HttpClient(new WebReplies()));

        var info = await new CDReadingService(musicBrainz, "ffmpeg", drive).ReadCDAsync(@"E:\");

        Assert.NotNull(info);
        var track = Assert.Single(info.Tracks);
        // The track ends one sector before its session's lead-out at 90778.
        Assert.Equal((1, 0, 90777, 1), (track.Number, track.StartLBA, track.EndLBA, track.Session));
        Assert.Equal(("Song One", "Singer"), (track.Title, track.Artist));
        Assert.Equal(("Album Title", "Album Artist"), (info.AlbumTitle, info.AlbumArtist));
        Assert.Null(info.HiddenTrack);
        Assert.Equal((90778, 266899), (info.AudioSessionLeadOutLBA, info.LeadOutSector));
        // MusicBrainz counts the first session only; AccurateRip and CDDB the whole disc.
        Assert.Equal("ZvhSySPNhWlmkC1x3pEYDnMyoho-", info.DiscID);
        // 00041293 is 0 + 266899. 00082527 is 1·1 + 266899·2 = 533799. The CDDB id ends in 02 for
        // both tracks.
        Assert.Equal("001-00041293-00082527-100de602", AccurateRipTOC.FromDiscInfo(info)!.ToString());
    }

    [Fact]
    public void CdTextPackFailingItsCrcTakesOnlyTheTextsItBroke()
    {
        // Packs "Album Title ", "Here\0Song On", "e\0Song Two\0": the middle one fails its CRC.
        var packs = Packs(0x80, "Album Title Here\0Song One\0Song Two\0");
        // Byte 17 is the CRC's low byte. "Album Title Here" and "Song One" both run through pack 1
        // and are dropped, while "Song Two" begins after it.
        packs[1][17] ^= 0xFF;

        var text = CdText.Parse(Reply(packs))!;

        Assert.Null(text.AlbumTitle);
        Assert.Equal(new Dictionary<int, string> { [2] = "Song Two" }, text.TrackTitles);
    }

    [Fact]
    public async Task MusicBrainzNamesTheTracksFromTheMediumCarryingTheDiscId()
    {
        var fullToc = Reply(Descriptor(1, 0x10, 0xA2, 90778), Descriptor(1, 0x10, 1, 0));
        // A two-disc release: the second medium is the one this disc ID is attached to.
        var reply = """
            {"releases":[{"id":"rel-1","title":"Set","artist-credit":[{"name":"Band","joinphrase":""}],
              "genres":[{"name":"jazz","count":1},{"name":"cool jazz","count":4}],
              "media":[
                {"position":1,"discs":[{"id":"other"}],"tracks":[{"position":1,"title":"Wrong"}]},
                {"position":2,"discs":[{"id":"ZvhSySPNhWlmkC1x3pEYDnMyoho-"}],
                 "tracks":[{"position":1,"title":"Right","artist-credit":[{"name":"Guest","joinphrase":""}]}]}]}]}
            """;
        // Only this disc ID's lookup is answered, so any other request made would find nothing.
        var musicBrainz = new MusicBrainzService(new HttpClient(new WebReplies(("/discid/ZvhSySPNhWlmkC1x3pEYDnMyoho-", HttpStatusCode.OK, reply))));

        var info = await new CDReadingService(musicBrainz, "ffmpeg", new FakeDrive(fullToc, [], [])).ReadCDAsync(@"E:\");

        // The genre with the highest count wins and is title-cased: "cool jazz" (4) beats "jazz"
        // (1).
        Assert.Equal(("Set", "Band", "Cool Jazz"), (info!.AlbumTitle, info.AlbumArtist, info.Genre));
        Assert.Equal(("Right", "Guest"), (info.Tracks[0].Title, info.Tracks[0].Artist));
    }

    [Fact]
    public async Task HdcdProbeRunsTheDiscAudioThroughFfmpeg()
    {
        // One second of 44.1 kHz 16-bit stereo is 176400 bytes, or 75 sectors of 2352 bytes. This
        // needs ffmpeg on the PATH.
        var pcm = MediaTools.RunBytes("ffmpeg", "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=1", "-ac", "2", "-ar", "44100", "-f", "s16le", "-");
        var service = new CDReadingService(new MusicBrainzService(new HttpClient(new WebReplies())), "ffmpeg", new FakeDrive([], [], pcm));

        // The end sector is inclusive, so the last one is 75 − 1 = 74. A plain sine carries no
        // HDCD signal.
        Assert.False(await service.ProbeHDCDAsync("E", 0, pcm.Length / 2352 - 1));
    }

    [Fact]
    public void WhipperAndOwnLogsWithMatchingChecksumsAreIntact()
    {
        var whipper = WhipperLog("Log created by: whipper 0.10.0 (internal logger)\nLog creation date: 2024-05-01T10:00:00Z\n\nRipping phase information:\n  Drive: PLEXTORPX-716A (revision 1.11)\n  EOF: End of status report\n");
        var own = "Lossless Extract 1.0\nLog created: 2024-05-01 12:00\nDrive: PLEXTOR PX-716A\n";
        // The checksum covers everything above its own line as UTF-8 bytes, written as upper-case
        // hex.
        own += RipLogVerifier.OwnChecksumPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(own))) + "\n";

        var w = RipLogVerifier.Verify(Write(whipper));
        var o = RipLogVerifier.Verify(Write(own));

        Assert.Equal((RipLogFormat.Whipper, RipLogVerdictKind.Intact), (w.Format, w.Kind));
        Assert.Equal(("whipper 0.10.0 (internal logger)", "2024-05-01T10:00:00Z", "PLEXTORPX-716A (revision 1.11)"), (w.Facts.Program, w.Facts.Date, w.Facts.Drive));
        Assert.Equal((RipLogFormat.LosslessExtract, RipLogVerdictKind.Intact), (o.Format, o.Kind));
    }

    [Fact]
    public void LogEditedAfterWritingIsModified()
    {
        var log = WhipperLog("Log created by: whipper 0.10.0 (internal logger)\n    Copy CRC: 1234ABCD\n  EOF: End of status report\n");

        var edited = RipLogVerifier.Verify(Write(log.Replace("1234ABCD", "1234ABCE")));
        // Rewritten line endings alone break the checksum too.
        var crlf = RipLogVerifier.Verify(Write(log.Replace("\n", "\r\n")));

        Assert.Equal(RipLogVerdictKind.Modified, edited.Kind);
        Assert.Equal(RipLogVerdictKind.Modified, crlf.Kind);
    }

    [Fact]
    public void EacLogHasNoChecksumThisAppCanCheck()
    {
        // EAC writes UTF-16; its checksum algorithm is unpublished, so even a log carrying one has
        // nothing to be compared against.
        var eac = "Exact Audio Copy V1.6 from 23. October 2020\r\n\r\nEAC extraction logfile from 1. May 2024, 12:00\r\n\r\n"
            + "Used drive  : PLEXTOR DVDR   PX-716A   Adapter: 1  ID: 0\r\n\r\n==== Log checksum 0123ABCD ====\r\n";
        var path = Path.GetTempFileName();
        // Encoding.Unicode writes UTF-16 with a byte-order mark, so format detection must read
        // two-byte text.
        File.WriteAllText(path, eac, Encoding.Unicode);

        var verdict = RipLogVerifier.Verify(path);

        Assert.Equal((RipLogFormat.EAC, RipLogVerdictKind.NoChecksum), (verdict.Format, verdict.Kind));
        Assert.Equal(("1. May 2024, 12:00", "PLEXTOR DVDR   PX-716A"), (verdict.Facts.Date, verdict.Facts.Drive));
    }

    [Fact]
    public void OtherTextIsNotRecognised()
    {
        var path = Write("Shopping list\nmilk\n");

        var verdict = RipLogVerifier.Verify(path);

        // Even unrecognised text reports which file it was.
        Assert.Equal((null, RipLogVerdictKind.NotRecognised, Path.GetFileName(path)), (verdict.Format, verdict.Kind, verdict.Facts.FileName));
    }

    // whipper hashes its lines joined by "\n", then appends an empty line and the hash line.
    private static string WhipperLog(string body) =>
        body + "\nSHA-256 hash: " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))) + "\n";

    private static string Write(string text)
    {
        var path = Path.GetTempFileName();
        // Raw bytes are written so the file is exactly what was hashed: no mark is added and no
        // line endings change.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(text));
        return path;
    }

    private static byte[] Reply(params byte[][] entries)
    {
        var body = entries.SelectMany(e => e).ToArray();
        // The length field does not count itself, so it is the body plus the two header bytes
        // after it. Those two read as sessions 1 and 2.
        var length = body.Length + 2;
        return new byte[] { (byte)(length >> 8), (byte)length, 1, 2 }.Concat(body).ToArray();
    }

    // A full-TOC descriptor whose PMIN:PSEC:PFRAME is the LBA (with the lead-in) or, for A0/A1, a track number.
    private static byte[] Descriptor(byte session, byte adrControl, byte point, int lba, int first = 0)
    {
        // The 150-sector lead-in is added, then split at 4500 sectors a minute and 75 a second.
        // For example, 90778 becomes 90928, which is 20:12:28.
        var abs = lba + 150;
        return first > 0
            ? [session, adrControl, 0, point, 0, 0, 0, 0, (byte)first, 0, 0]
            : [session, adrControl, 0, point, 0, 0, 0, 0, (byte)(abs / 4500), (byte)(abs / 75 % 60), (byte)(abs % 75)];
    }

    private static byte[][] Packs(byte type, string texts)
    {
        // Latin-1 is one byte a character, so each pack holds exactly 12 characters.
        var bytes = Encoding.Latin1.GetBytes(texts);
        var packs = new List<byte[]>();
        for (var i = 0; i < bytes.Length; i += 12)
        {
            var pack = new byte[18];
            pack[0] = type;
            // The track of the text the pack starts in, and how many of its characters came before.
            var before = bytes.AsSpan(0, i);
            // The NULs before the pack give the number of the text it starts in (album 0, track
            // 1...). Byte 3 is the offset within that text, capped at 15.
            pack[1] = (byte)before.Count((byte)0);
            pack[2] = (byte)packs.Count;
            pack[3] = (byte)Math.Min(15, i - before.LastIndexOf((byte)0) - 1);
            bytes.AsSpan(i, Math.Min(12, bytes.Length - i)).CopyTo(pack.AsSpan(4));
            // CRC-16 with polynomial 0x1021 from 0 over the first 16 bytes, inverted and stored
            // high byte first.
            ushort crc = 0;
            foreach (var b in pack.AsSpan(0, 16))
            {
                crc ^= (ushort)(b << 8);
                for (var bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            crc = (ushort)~crc;
            (pack[16], pack[17]) = ((byte)(crc >> 8), (byte)crc);
            packs.Add(pack);
        }
        return packs.ToArray();
    }

    private sealed class FakeDrive(byte[] fullToc, byte[] cdText, byte[] pcm) : ICdRawDeviceFactory, ICdRawDevice
    {
        public ICdRawDevice? Open(string driveLetter) => this;
        /// <summary>
        /// Format 2 is the full TOC. Any other format gets the CD-Text reply.
        /// </summary>
        public byte[]? ReadToc(int format) => format == 2 ? fullToc : cdText;
        public (string Vendor, string Product)? Identify() => ("PLEXTOR", "DVDR   PX-716A");
        public bool ReadAudio(int lba, int count, byte[] buffer)
        {
            // A read outside the supplied audio throws instead of returning false.
            pcm.AsSpan(lba * 2352, count * 2352).CopyTo(buffer);
            return true;
        }
        public string? Eject() => null;
        public void Dispose() { }
    }
}
