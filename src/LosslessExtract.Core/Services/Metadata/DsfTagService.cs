using System.Buffers.Binary;
using System.Text;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Tags a Sony DSF file. A DSF keeps its tags as one ID3v2 tag after the sound data, found through
/// the metadata pointer in the file's "DSD " header; the sound data itself is never rewritten.
/// </summary>
public static class DsfTagService
{
    /// <summary>
    /// Writes the tags (null ones left as they were) into the DSF at <paramref name="path"/>.
    /// False when the file is not a DSF or cannot be written.
    /// </summary>
    public static bool TryTagDsf(string path, string? title, string? artist, string? albumArtist, string? album,
        string? year, int track, int total, byte[]? artwork, string? genre)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var header = new byte[28];
            if (stream.Read(header, 0, 28) != 28 || Encoding.ASCII.GetString(header, 0, 4) != "DSD ")
            {
                return false;
            }
            var metadataOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(20));

            // The sound data ends where the "data" chunk (after "DSD " and "fmt ") ends; a tag, if
            // any, starts there.
            var chunk = new byte[12];
            stream.Position = 28;
            stream.ReadExactly(chunk);
            var dataStart = 28 + (long)BinaryPrimitives.ReadUInt64LittleEndian(chunk.AsSpan(4));
            stream.Position = dataStart;
            stream.ReadExactly(chunk);
            if (Encoding.ASCII.GetString(chunk, 0, 4) != "data")
            {
                return false;
            }
            var dataEnd = dataStart + (long)BinaryPrimitives.ReadUInt64LittleEndian(chunk.AsSpan(4));

            var oldFrames = new List<(string id, byte[] body)>();
            if (metadataOffset >= dataEnd && metadataOffset < stream.Length)
            {
                stream.Position = metadataOffset;
                var old = new byte[stream.Length - metadataOffset];
                stream.ReadExactly(old);
                oldFrames = ReadFrames(old).ToList();
            }

            var frames = new List<(string id, byte[] body)>();
            AddText(frames, "TIT2", title);
            AddText(frames, "TPE1", artist);
            AddText(frames, "TPE2", albumArtist);
            AddText(frames, "TALB", album);
            AddText(frames, "TDRC", year);
            AddText(frames, "TRCK", track > 0 ? (total > 0 ? $"{track}/{total}" : $"{track}") : null);
            AddText(frames, "TCON", genre);
            if (artwork is { Length: > 0 })
            {
                frames.Add(("APIC", Picture(artwork)));
            }
            // Frames not written now (other tags, and fields given as null) keep what the file had.
            // TYER, TDAT and TIME are ID3v2.3's date frames, which TDRC replaces in v2.4.
            var written = frames.Select(f => f.id).ToHashSet();
            frames.AddRange(oldFrames.Where(f => !written.Contains(f.id) && f.id is not ("TYER" or "TDAT" or "TIME")));

            var tag = BuildTag(frames);
            stream.SetLength(dataEnd);
            stream.Position = dataEnd;
            stream.Write(tag);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(12), (ulong)stream.Length);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(20), (ulong)dataEnd);
            stream.Position = 0;
            stream.Write(header);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return false;
        }
    }

    private static void AddText(List<(string, byte[])> frames, string id, string? text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            // Encoding byte 3 is UTF-8 (ID3v2.4).
            frames.Add((id, [3, .. Encoding.UTF8.GetBytes(text)]));
        }
    }

    private static byte[] Picture(byte[] artwork)
    {
        var body = new List<byte> { 0 };
        body.AddRange(Encoding.ASCII.GetBytes(ImageConverter.ConvertForID3(artwork, isPng: false).MimeType));
        // 0 ends the MIME type, 3 is "front cover", 0 ends the empty description.
        body.AddRange(new byte[] { 0, 3, 0 });
        body.AddRange(artwork);
        return body.ToArray();
    }

    private static byte[] BuildTag(List<(string id, byte[] body)> frames)
    {
        using var tag = new MemoryStream();
        tag.Write("ID3"u8);
        tag.Write([4, 0, 0]);
        tag.Write(SyncSafe(frames.Sum(f => 10 + f.body.Length)));
        foreach (var (id, body) in frames)
        {
            tag.Write(Encoding.ASCII.GetBytes(id));
            tag.Write(SyncSafe(body.Length));
            tag.Write([0, 0]);
            tag.Write(body);
        }
        return tag.ToArray();
    }

    /// <summary>The frames of an ID3v2.3 or v2.4 tag; an unreadable tag gives none.</summary>
    private static IEnumerable<(string id, byte[] body)> ReadFrames(byte[] tag)
    {
        if (tag.Length < 10 || tag[0] != 'I' || tag[1] != 'D' || tag[2] != '3' || tag[3] is not (3 or 4))
        {
            yield break;
        }
        bool v24 = tag[3] == 4;
        int end = Math.Min(tag.Length, 10 + ReadSyncSafe(tag, 6));
        int position = 10;
        if ((tag[5] & 0x40) != 0)
        {
            // An extended header is skipped: v2.4 counts its own size field, v2.3 does not.
            position += v24 ? ReadSyncSafe(tag, 10) : 4 + BinaryPrimitives.ReadInt32BigEndian(tag.AsSpan(10));
        }
        while (position + 10 <= end && tag[position] != 0)
        {
            var id = Encoding.ASCII.GetString(tag, position, 4);
            int size = v24 ? ReadSyncSafe(tag, position + 4) : BinaryPrimitives.ReadInt32BigEndian(tag.AsSpan(position + 4));
            if (size < 0 || position + 10 + size > end)
            {
                yield break;
            }
            yield return (id, tag.AsSpan(position + 10, size).ToArray());
            position += 10 + size;
        }
    }

    private static byte[] SyncSafe(int value) =>
        [(byte)((value >> 21) & 0x7F), (byte)((value >> 14) & 0x7F), (byte)((value >> 7) & 0x7F), (byte)(value & 0x7F)];

    private static int ReadSyncSafe(byte[] bytes, int offset) =>
        (bytes[offset] << 21) | (bytes[offset + 1] << 14) | (bytes[offset + 2] << 7) | bytes[offset + 3];
}
