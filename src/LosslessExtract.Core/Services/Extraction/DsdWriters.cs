using System.Buffers.Binary;
using System.Text;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// Reads the audio frames of an SACD track: each audio sector starts with a header byte (packet count, frame-info
/// count, DST flag), 2-byte packet infos (frame start, data type, length) and 3- or 4-byte frame infos, then the packets.
/// Only audio packets (type 2) are kept; a frame runs from one frame-start packet to the next.
/// </summary>
public static class SacdAudioReader
{
    public static IEnumerable<byte[]> ReadFrames(Stream image, uint startSector, uint sectorCount)
    {
        MemoryStream? frame = null;
        var sector = new byte[SacdToc.SectorSize];
        image.Position = startSector * (long)SacdToc.SectorSize;
        for (uint s = 0; s < sectorCount; s++)
        {
            if (image.ReadAtLeast(sector, sector.Length, throwOnEndOfStream: false) < sector.Length) break;
            int header = sector[0];
            int packetCount = header >> 5, frameInfoCount = (header >> 2) & 7;
            bool dst = (header & 1) != 0;
            int p = 1 + packetCount * 2 + frameInfoCount * (dst ? 4 : 3);
            for (int i = 0; i < packetCount; i++)
            {
                int info = BinaryPrimitives.ReadUInt16BigEndian(sector.AsSpan(1 + i * 2));
                bool frameStart = (info & 0x8000) != 0;
                int type = (info >> 11) & 7, length = info & 0x7FF;
                if (p + length > sector.Length) break;
                if (type == 2)
                {
                    if (frameStart)
                    {
                        if (frame != null) yield return frame.ToArray();
                        frame = new MemoryStream();
                    }
                    // Packets before the track's first frame start belong to the previous track.
                    frame?.Write(sector, p, length);
                }
                p += length;
            }
        }
        if (frame != null && frame.Length > 0) yield return frame.ToArray();
    }
}

/// <summary>
/// Writes a DSF file (Sony DSD Stream File): "DSD " chunk (28 bytes), "fmt " chunk (52 bytes) and "data" chunk, all
/// little-endian, with each channel's samples in 4096-byte blocks, least significant bit first.
/// Input is SACD-order DSD: channels interleaved byte by byte, most significant bit first.
/// </summary>
public sealed class DsfWriter : IDisposable
{
    public const int BlockSize = 4096;
    private const int HeaderBytes = 28 + 52 + 12;
    private static readonly byte[] Reverse = Enumerable.Range(0, 256).Select(b =>
    {
        int r = 0;
        for (int i = 0; i < 8; i++) if ((b & (1 << i)) != 0) r |= 0x80 >> i;
        return (byte)r;
    }).ToArray();

    private readonly Stream _out;
    private readonly int _channels, _sampleRate;
    private readonly byte[][] _blocks;
    private int _fill, _channel;
    private long _bytesPerChannel;
    private bool _finished;

    public DsfWriter(Stream output, int channels, int sampleRate)
    {
        _out = output;
        _channels = channels;
        _sampleRate = sampleRate;
        _blocks = Enumerable.Range(0, channels).Select(_ => new byte[BlockSize]).ToArray();
        _out.Write(new byte[HeaderBytes]);
    }

    public void Write(ReadOnlySpan<byte> interleaved)
    {
        foreach (var b in interleaved)
        {
            _blocks[_channel][_fill] = Reverse[b];
            if (++_channel == _channels)
            {
                _channel = 0;
                _bytesPerChannel++;
                if (++_fill == BlockSize) FlushBlocks();
            }
        }
    }

    private void FlushBlocks()
    {
        foreach (var block in _blocks)
        {
            // The last block of each channel is padded with zeros.
            if (_fill < BlockSize) Array.Clear(block, _fill, BlockSize - _fill);
            _out.Write(block);
        }
        _fill = 0;
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        if (_fill > 0) FlushBlocks();
        long dataBytes = _out.Position - HeaderBytes;
        var h = new byte[HeaderBytes];
        var s = h.AsSpan();
        Encoding.ASCII.GetBytes("DSD ").CopyTo(s);
        BinaryPrimitives.WriteInt64LittleEndian(s[4..], 28);
        BinaryPrimitives.WriteInt64LittleEndian(s[12..], HeaderBytes + dataBytes);
        BinaryPrimitives.WriteInt64LittleEndian(s[20..], 0); // no metadata chunk
        Encoding.ASCII.GetBytes("fmt ").CopyTo(s[28..]);
        BinaryPrimitives.WriteInt64LittleEndian(s[32..], 52);
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], 1); // format version
        BinaryPrimitives.WriteInt32LittleEndian(s[44..], 0); // DSD raw
        BinaryPrimitives.WriteInt32LittleEndian(s[48..], ChannelType(_channels));
        BinaryPrimitives.WriteInt32LittleEndian(s[52..], _channels);
        BinaryPrimitives.WriteInt32LittleEndian(s[56..], _sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(s[60..], 1); // bits per sample: LSB first
        BinaryPrimitives.WriteInt64LittleEndian(s[64..], _bytesPerChannel * 8);
        BinaryPrimitives.WriteInt32LittleEndian(s[72..], BlockSize);
        BinaryPrimitives.WriteInt32LittleEndian(s[76..], 0);
        Encoding.ASCII.GetBytes("data").CopyTo(s[80..]);
        BinaryPrimitives.WriteInt64LittleEndian(s[84..], 12 + dataBytes);
        _out.Position = 0;
        _out.Write(h);
        _out.Position = _out.Length;
        _out.Flush();
    }

    // DSF channel types: 1 mono, 2 stereo, 3 three channels, 4 quad, 5 four channels, 6 five channels, 7 5.1.
    private static int ChannelType(int channels) => channels switch { 1 => 1, 2 => 2, 3 => 3, 4 => 4, 5 => 6, 6 => 7, _ => 2 };

    public void Dispose() => Finish();
}

/// <summary>
/// Writes a DSDIFF (.dff) file: big-endian FRM8 form with FVER, PROP (FS, CHNL, CMPR) and either a "DSD " chunk of
/// byte-interleaved samples or, for DST-coded audio, a "DST " chunk of FRTE plus one DSTF chunk per frame.
/// </summary>
public sealed class DffWriter : IDisposable
{
    private readonly Stream _out;
    private readonly bool _dst;
    private readonly long _soundChunkAt, _frameCountAt;
    private int _frames;
    private bool _finished;

    public DffWriter(Stream output, int channels, int sampleRate, bool dst)
    {
        _out = output;
        _dst = dst;
        var compression = dst ? "DST Encoded" : "not compressed";
        Id("FRM8"); U64(0); Id("DSD ");
        Id("FVER"); U64(4); U32(0x01050000);
        var cmprBody = 4 + 1 + compression.Length;
        long propSize = 4 + (12 + 4) + (12 + 2 + 4 * channels) + (12 + cmprBody + (cmprBody & 1));
        Id("PROP"); U64((ulong)propSize); Id("SND ");
        Id("FS  "); U64(4); U32((uint)sampleRate);
        Id("CHNL"); U64((ulong)(2 + 4 * channels)); U16((ushort)channels);
        foreach (var c in ChannelIds(channels)) Id(c);
        Id("CMPR"); U64((ulong)cmprBody); Id(dst ? "DST " : "DSD "); _out.WriteByte((byte)compression.Length);
        _out.Write(Encoding.ASCII.GetBytes(compression));
        if ((cmprBody & 1) != 0) _out.WriteByte(0);
        _soundChunkAt = _out.Position;
        Id(dst ? "DST " : "DSD "); U64(0);
        if (dst)
        {
            Id("FRTE"); U64(6);
            _frameCountAt = _out.Position;
            U32(0); U16(SacdToc.FramesPerSecond);
        }
    }

    public void WriteFrame(ReadOnlySpan<byte> frame)
    {
        if (_dst)
        {
            Id("DSTF"); U64((ulong)frame.Length);
            _out.Write(frame);
            if ((frame.Length & 1) != 0) _out.WriteByte(0);
            _frames++;
        }
        else _out.Write(frame);
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        long end = _out.Position;
        Patch(4, end - 12);
        Patch(_soundChunkAt + 4, end - _soundChunkAt - 12);
        if (_dst)
        {
            _out.Position = _frameCountAt;
            U32((uint)_frames);
        }
        _out.Position = end;
        _out.Flush();
    }

    private void Patch(long at, long value) { _out.Position = at; U64((ulong)value); }

    private static string[] ChannelIds(int channels) => channels switch
    {
        1 => new[] { "C   " },
        2 => new[] { "SLFT", "SRGT" },
        5 => new[] { "MLFT", "MRGT", "C   ", "LS  ", "RS  " },
        6 => new[] { "MLFT", "MRGT", "C   ", "LFE ", "LS  ", "RS  " },
        _ => Enumerable.Range(0, channels).Select(i => $"C{i:D3}").ToArray(),
    };

    private void Id(string id) => _out.Write(Encoding.ASCII.GetBytes(id));
    private void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); _out.Write(b); }
    private void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); _out.Write(b); }
    private void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); _out.Write(b); }

    public void Dispose() => Finish();
}
