using System.Buffers.Binary;
using System.Text;

namespace LosslessExtract.Core.Tests;

/// <summary>Writes the ASCII tags and big-endian fields of the disc structures the tests build.</summary>
internal static class DiscBytes
{
    public static void Put(byte[] b, int at, string ascii) => Encoding.ASCII.GetBytes(ascii).CopyTo(b, at);
    public static void U16(byte[] b, int at, int v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(at), (ushort)v);
    public static void U32(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(at), v);
}
