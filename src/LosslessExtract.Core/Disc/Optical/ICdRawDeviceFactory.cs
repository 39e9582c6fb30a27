namespace LosslessExtract.Disc.Optical;

/// <summary>Opens an optical drive for raw MMC commands.</summary>
public interface ICdRawDeviceFactory
{
    /// <summary>The drive by its letter ("D", "D:" or "D:\"); null when it cannot be opened.</summary>
    ICdRawDevice? Open(string driveLetter);
}

/// <summary>The MMC commands the CD code sends to a drive.</summary>
public interface ICdRawDevice : IDisposable
{
    /// <summary>The whole READ TOC/PMA/ATIP reply in the given format (0010b full TOC, 0101b CD-Text); null if refused.</summary>
    byte[]? ReadToc(int format);

    /// <summary>Vendor and product from INQUIRY, trimmed; null if refused.</summary>
    (string Vendor, string Product)? Identify();

    /// <summary>READ CD of <paramref name="count"/> CD-DA sectors (2352 bytes each) into the buffer.</summary>
    bool ReadAudio(int lba, int count, byte[] buffer);

    /// <summary>Unlocks and opens the tray; null on success, else the drive's reason.</summary>
    string? Eject();
}
