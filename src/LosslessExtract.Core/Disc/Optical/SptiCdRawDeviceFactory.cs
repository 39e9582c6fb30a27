/*
 * Sends raw MMC commands to an optical drive on Windows. Open checks the letter, opens the drive
 * device, and wraps the handle in a private device object that owns it until Dispose. ReadToc,
 * Identify, ReadAudio and Eject each build a command block and pass it to Execute. Execute fills
 * one pass-through structure that carries both the request and the sense reply, and sends it
 * through DeviceIoControl. Data moves through a native aligned buffer, and the text of the last
 * failure is kept for Eject to return.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LosslessExtract.Disc.Optical;

/// <summary>
/// Windows drives through the SCSI Pass-Through Interface: MMC command blocks sent with
/// DeviceIoControl(IOCTL_SCSI_PASS_THROUGH_DIRECT) on a handle to \\.\X:.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SptiCdRawDeviceFactory : ICdRawDeviceFactory
{
    public ICdRawDevice? Open(string driveLetter)
    {
        var letter = driveLetter.TrimEnd('\\', ':');
        // "D", "D:" and "D:\" all trim to "D". Anything that does not trim to a single letter is
        // refused before any handle is opened.
        if (letter.Length != 1 || !char.IsLetter(letter[0])) return null;
        // Pass-through needs read and write access even for commands that only read.
        var handle = CreateFileW($@"\\.\{letter}:", GenericRead | GenericWrite, FileShareRead | FileShareWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The failed handle is still released before returning null.
            handle.Dispose();
            return null;
        }
        return new SptiDevice(handle);
    }

    private sealed class SptiDevice(SafeFileHandle handle) : ICdRawDevice
    {
        private const int SectorSize = 2352;
        /// <summary>
        /// Holds the message from the most recent failed Execute call; Eject is the only member
        /// that reads it.
        /// </summary>
        private string? _lastError;

        public byte[]? ReadToc(int format)
        {
            // The 4-byte header says how long the whole reply is; a second read fetches it all.
            var header = new byte[4];
            if (!Execute(TocCdb(format, header.Length), header, dataIn: true)) return null;
            // The first two header bytes count the reply after themselves, hence the +2. For
            // example, 0x00 0x2E gives 46 + 2 = 48 bytes, and the total is capped at 0xFFFE
            // because the allocation field has only 16 bits.
            var length = Math.Min(2 + ((header[0] << 8) | header[1]), 0xFFFE);
            // A reply of 4 bytes or fewer is already complete in the header, so no second read is
            // sent.
            if (length <= 4) return header;
            var reply = new byte[length];
            return Execute(TocCdb(format, length), reply, dataIn: true) ? reply : null;
        }

        // Format 0 asks for MSF=0 (LBA); full TOC and CD-Text ignore it. Session 1 starts the full TOC.
        private static byte[] TocCdb(int format, int allocation) =>
            [0x43, 0, (byte)(format & 0x0F), 0, 0, 0, (byte)(format == 2 ? 1 : 0), (byte)(allocation >> 8), (byte)allocation, 0];

        public (string Vendor, string Product)? Identify()
        {
            var data = new byte[36];
            // INQUIRY with a 36-byte allocation; the vendor is taken from bytes 8–15 and the
            // product from bytes 16–31.
            if (!Execute([0x12, 0, 0, 0, (byte)data.Length, 0], data, dataIn: true)) return null;
            return (Encoding.ASCII.GetString(data, 8, 8).Trim(), Encoding.ASCII.GetString(data, 16, 16).Trim());
        }

        public bool ReadAudio(int lba, int count, byte[] buffer)
        {
            // READ CD: expected sector type CD-DA (1 << 2), user data only (0x10), no sub-channel.
            byte[] cdb =
            [
                0xBE, 0x04, (byte)(lba >> 24), (byte)(lba >> 16), (byte)(lba >> 8), (byte)lba,
                (byte)(count >> 16), (byte)(count >> 8), (byte)count, 0x10, 0, 0,
            ];
            // Nothing is sent unless the buffer holds count whole sectors; for example, 26 sectors
            // need 61,152 bytes. Only that prefix is filled.
            return buffer.Length >= count * SectorSize && Execute(cdb, buffer.AsSpan(0, count * SectorSize), dataIn: true);
        }

        public string? Eject()
        {
            // PREVENT ALLOW MEDIUM REMOVAL (allow), then START STOP UNIT with LoEj set and Start clear.
            Execute([0x1E, 0, 0, 0, 0, 0], default, dataIn: false);
            // The result of the removal-allow command is not checked. Only START STOP UNIT decides
            // the outcome, and its failure text is what gets returned.
            if (Execute([0x1B, 0, 0, 0, 0x02, 0], default, dataIn: false)) return null;
            return _lastError;
        }

        private unsafe bool Execute(byte[] cdb, Span<byte> data, bool dataIn)
        {
            var length = data.Length;
            // Some adapters demand an aligned transfer buffer; 64 bytes satisfies any alignment mask.
            var buffer = length > 0 ? NativeMemory.AlignedAlloc((nuint)length, 64) : null;
            try
            {
                var sptd = new PassThroughDirectWithSense();
                sptd.Sptd.Length = (ushort)sizeof(PassThroughDirect);
                sptd.Sptd.CdbLength = (byte)cdb.Length;
                sptd.Sptd.SenseInfoLength = 32;
                // A length of 0 is sent as 2 (no data), a read as 1 and a write as 0, following
                // the Windows pass-through direction values.
                sptd.Sptd.DataIn = (byte)(length == 0 ? 2 : dataIn ? 1 : 0);
                sptd.Sptd.DataTransferLength = (uint)length;
                sptd.Sptd.TimeOutValue = 60;
                sptd.Sptd.DataBuffer = (IntPtr)buffer;
                // Sense data goes into the Sense field of the same structure, so its offset is
                // measured inside the wrapper and not inside the inner struct.
                sptd.Sptd.SenseInfoOffset = (uint)Marshal.OffsetOf<PassThroughDirectWithSense>(nameof(PassThroughDirectWithSense.Sense));
                for (var i = 0; i < cdb.Length; i++) sptd.Sptd.Cdb[i] = cdb[i];

                var size = sizeof(PassThroughDirectWithSense);
                // The same structure serves as input and output, so ScsiStatus and Sense are read
                // back from it after the call.
                var ok = DeviceIoControl(handle, IoctlScsiPassThroughDirect, &sptd, size, &sptd, size, out _, IntPtr.Zero);
                if (!ok)
                {
                    _lastError = $"DeviceIoControl failed (Windows error {Marshal.GetLastWin32Error()}).";
                    return false;
                }
                if (sptd.Sptd.ScsiStatus != 0)
                {
                    // Sense key, ASC and ASCQ are what a drive gives as its reason.
                    _lastError = $"The drive refused the command (sense {sptd.Sense[2] & 0x0F:X}/{sptd.Sense[12]:X2}/{sptd.Sense[13]:X2}).";
                    return false;
                }
                // Data is copied back to the caller only after the drive reports success; a failed
                // command leaves the caller's span untouched.
                if (length > 0) new ReadOnlySpan<byte>(buffer, length).CopyTo(data);
                return true;
            }
            finally
            {
                // The aligned buffer is freed on every path, including the early returns on
                // failure.
                if (buffer != null) NativeMemory.AlignedFree(buffer);
            }
        }

        /// <summary>
        /// The device owns the handle given by Open, so disposing the device closes the drive.
        /// </summary>
        public void Dispose() => handle.Dispose();
    }

    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3;
    private const uint IoctlScsiPassThroughDirect = 0x4D014;

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PassThroughDirect
    {
        public ushort Length;
        public byte ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
        public uint DataTransferLength, TimeOutValue;
        public IntPtr DataBuffer;
        public uint SenseInfoOffset;
        public fixed byte Cdb[16];
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct PassThroughDirectWithSense
    {
        public PassThroughDirect Sptd;
        public uint Filler;
        public fixed byte Sense[32];
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* inBuffer, int inSize,
        void* outBuffer, int outSize, out int returned, IntPtr overlapped);
}
