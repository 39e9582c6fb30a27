namespace LosslessExtract.Core.Services.Network;

/// <summary>
/// The wire format of the SACD ripping server that compatible network players run (the open-source SACD ripper's
/// server, TCP port 2002 by default). Each request and each reply is a protobuf message followed by one zero byte,
/// which reads as a zero tag and ends the message.
///   ServerRequest:  1 type (varint), 2 sector_offset (varint), 3 sector_count (varint); all three always sent.
///   ServerResponse: 1 type (varint), 2 result (int64 varint), 3 data (bytes, only when sectors were read).
/// The types are the same numbers both ways: open the disc (result 0 when opened), close it, read sectors (result:
/// how many were read, which may be fewer than asked; data: those sectors), disc size (result: its sector count).
/// A failure answers a negative result. The few fields are encoded here by hand.
/// </summary>
public static class SacdServerProtocol
{
    public const int DefaultPort = 2002;
    public const int SectorSize = 2048;
    public const int Open = 1, Close = 2, Read = 3, Size = 4;
    // The data field's limit in the published message definition.
    private const int MaxData = 1_024_000;

    /// <summary>A message as read: field 2 is a request's sector offset or a reply's result; field 3 a request's sector count or a reply's data.</summary>
    public sealed record Message(int Type, long Value, ulong Count, byte[]? Data);

    public static Task WriteRequestAsync(Stream stream, int type, long sectorOffset, long sectorCount, CancellationToken ct = default)
    {
        var bytes = new List<byte>();
        Field(bytes, 1, (ulong)type);
        Field(bytes, 2, (ulong)sectorOffset);
        Field(bytes, 3, (ulong)sectorCount);
        return SendAsync(stream, bytes, ct);
    }

    public static Task WriteReplyAsync(Stream stream, int type, long result, byte[]? data, CancellationToken ct = default)
    {
        var bytes = new List<byte>();
        Field(bytes, 1, (ulong)type);
        // A negative int64 goes out as its ten-byte two's complement, as protobuf encodes it.
        Field(bytes, 2, (ulong)result);
        if (data != null)
        {
            Varint(bytes, 3 << 3 | 2);
            Varint(bytes, (ulong)data.Length);
            bytes.AddRange(data);
        }
        return SendAsync(stream, bytes, ct);
    }

    public static async Task<Message> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        int type = 0;
        long value = 0;
        ulong count = 0;
        byte[]? data = null;
        for (ulong tag; (tag = await VarintAsync(stream, ct)) != 0;)
        {
            switch (tag)
            {
                case 1 << 3: type = (int)await VarintAsync(stream, ct); break;
                case 2 << 3: value = (long)await VarintAsync(stream, ct); break;
                case 3 << 3: count = await VarintAsync(stream, ct); break;
                case 3 << 3 | 2:
                    var length = await VarintAsync(stream, ct);
                    if (length > MaxData) throw new InvalidDataException("The SACD server sent more data than its protocol allows.");
                    data = new byte[length];
                    await stream.ReadExactlyAsync(data, ct);
                    break;
                default: throw new InvalidDataException($"The SACD server sent an unknown field (tag {tag}).");
            }
        }
        return new Message(type, value, count, data);
    }

    private static async Task SendAsync(Stream stream, List<byte> bytes, CancellationToken ct)
    {
        bytes.Add(0);
        await stream.WriteAsync(bytes.ToArray(), ct);
        await stream.FlushAsync(ct);
    }

    private static void Field(List<byte> bytes, int number, ulong value)
    {
        Varint(bytes, (ulong)number << 3);
        Varint(bytes, value);
    }

    private static void Varint(List<byte> bytes, ulong value)
    {
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
    }

    private static async Task<ulong> VarintAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            await stream.ReadExactlyAsync(one, ct);
            value |= (ulong)(one[0] & 0x7F) << shift;
            if (one[0] < 0x80) return value;
        }
        throw new InvalidDataException("The SACD server sent a malformed number.");
    }
}
