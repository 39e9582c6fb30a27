using System.Buffers.Binary;

namespace LosslessExtract.Disc.Ripping;

/// <summary>
/// Takes DVD-Audio LPCM out of AOB sectors. Each 2048-byte sector is a pack (pack header, maybe a system header)
/// holding private-stream-1 PES packets; an LPCM payload starts with substream id 0xA0, a continuity counter,
/// the first-access-unit pointer (counted from byte 3), the length of the rest of the private header (bytes 4-5),
/// then bits (group 1 in the high nibble of byte 7), sample rate (high nibble of byte 8) and channel assignment
/// (byte 10); the samples follow the private header. The samples are big-endian; 24-bit
/// samples come in pairs of frames: the high 16 bits of every sample of both frames, then their low bytes.
/// </summary>
public class DVDALPCMExtractor
{
    public sealed record Format(int BitDepth, int SampleRate, int Channels);

    private static readonly int[] ChannelsByAssignment = { 1, 2, 3, 4, 3, 4, 5, 3, 4, 5, 4, 5, 6, 4, 5, 4, 5, 6, 5, 5, 6 };

    /// <summary>The LPCM payloads of the sectors, in order, with the format read from the first packet header.</summary>
    public static (Format? Format, List<ArraySegment<byte>> Payloads) ReadPayloads(byte[] sectors)
    {
        Format? format = null;
        var payloads = new List<ArraySegment<byte>>();
        for (int s = 0; s + 2048 <= sectors.Length; s += 2048)
        {
            if (!StartCode(sectors, s, 0xBA)) continue;
            int p = s + 14 + (sectors[s + 13] & 7);
            int end = s + 2048;
            while (p + 6 <= end && sectors[p] == 0 && sectors[p + 1] == 0 && sectors[p + 2] == 1)
            {
                int id = sectors[p + 3], len = BinaryPrimitives.ReadUInt16BigEndian(sectors.AsSpan(p + 4));
                int next = p + 6 + len;
                if (id == 0xBD && next <= end)
                {
                    int payload = p + 9 + sectors[p + 8];
                    if (sectors[payload] == 0xA0)
                    {
                        int headerLength = BinaryPrimitives.ReadUInt16BigEndian(sectors.AsSpan(payload + 4));
                        format ??= ReadFormat(sectors, payload + 7);
                        int data = payload + 4 + headerLength;
                        if (data < next) payloads.Add(new ArraySegment<byte>(sectors, data, next - data));
                    }
                }
                p = next;
            }
        }
        return (format, payloads);
    }

    /// <summary>
    /// Group-1 bits and sample rate in the high nibbles of two bytes, the channel assignment two bytes on: so an LPCM
    /// packet's header holds them from its byte 7, and an ATS IFO's audio format record from its byte 2.
    /// </summary>
    public static Format ReadFormat(byte[] b, int p)
    {
        int bits = (b[p] >> 4) switch { 1 => 20, 2 => 24, _ => 16 };
        int rate = (b[p + 1] >> 4) switch { 1 => 96000, 2 => 192000, 8 => 44100, 9 => 88200, 10 => 176400, _ => 48000 };
        int assignment = b[p + 3];
        return new Format(bits, rate, assignment < ChannelsByAssignment.Length ? ChannelsByAssignment[assignment] : 2);
    }

    /// <summary>Bytes of the smallest whole unit of samples: one frame at 16 bits, two frames at 24 bits.</summary>
    public static int GroupBytes(Format format) => format.BitDepth == 16 ? 2 * format.Channels : 6 * format.Channels;

    /// <summary>
    /// Turns the big-endian DVD-A sample layout into little-endian interleaved PCM (s16le or s24le); only whole
    /// groups (<see cref="GroupBytes"/>) of <paramref name="all"/> are converted.
    /// </summary>
    public static byte[] ToLittleEndian(byte[] all, Format format)
    {
        if (format.BitDepth == 16)
        {
            var pcm = new byte[all.Length & ~1];
            for (int i = 0; i + 1 < all.Length; i += 2) { pcm[i] = all[i + 1]; pcm[i + 1] = all[i]; }
            return pcm;
        }
        if (format.BitDepth != 24) throw new NotSupportedException("20-bit DVD-Audio LPCM is not supported.");
        int ch = format.Channels, group = 6 * ch; // two frames of ch samples, 3 bytes each
        int groups = all.Length / group;
        var output = new byte[groups * group];
        for (int g = 0; g < groups; g++)
        {
            int src = g * group, dst = g * group;
            for (int k = 0; k < 2 * ch; k++)
            {
                output[dst + k * 3] = all[src + 4 * ch + k];
                output[dst + k * 3 + 1] = all[src + k * 2 + 1];
                output[dst + k * 3 + 2] = all[src + k * 2];
            }
        }
        return output;
    }

    private static bool StartCode(byte[] b, int p, int id) => b[p] == 0 && b[p + 1] == 0 && b[p + 2] == 1 && b[p + 3] == id;
}
