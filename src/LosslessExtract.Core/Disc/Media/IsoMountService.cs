using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LosslessExtract.Disc.Media;

/// <summary>
/// Mounts disc images with Windows' own virtual disk support (virtdisk.dll): the image is attached read-only and
/// the drive letter Windows gives its CD-ROM device is returned. Windows only.
/// </summary>
public class IsoMountService
{
    private const int VIRTUAL_STORAGE_TYPE_DEVICE_ISO = 1;
    private const uint VIRTUAL_DISK_ACCESS_READ = 0x000d0000;
    private const int OPEN_VIRTUAL_DISK_FLAG_NONE = 0;
    private const int ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY = 0x1;
    private const int ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME = 0x4;
    private static readonly Guid VendorMicrosoft = new("EC984AEC-A0F9-47e9-901F-71415A66345B");

    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType { public int DeviceId; public Guid VendorId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct OpenParameters { public int Version; public int RWDepth; }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttachParameters { public int Version; public int Reserved; }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref VirtualStorageType type, string path, uint access, int flags, ref OpenParameters parameters, out IntPtr handle);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, int flags, int providerFlags, ref AttachParameters parameters, IntPtr overlapped);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int GetVirtualDiskPhysicalPath(IntPtr handle, ref int size, StringBuilder path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string deviceName, StringBuilder target, int max);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Mounts the image (or finds it already mounted) and returns its drive root, e.g. "E:\"; null on failure.</summary>
    public async Task<string?> MountIsoAsync(string isoPath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var existing = GetMountedDriveLetter(isoPath);
        if (existing != null) return existing;
        return await Task.Run(async () =>
        {
            var handle = Open(isoPath);
            if (handle == IntPtr.Zero) return null;
            try
            {
                var attach = new AttachParameters { Version = 1 };
                int error = AttachVirtualDisk(handle, IntPtr.Zero, ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY | ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME, 0, ref attach, IntPtr.Zero);
                if (error != 0) throw new Win32Exception(error);
                // The volume gets its letter shortly after the device appears.
                for (int i = 0; i < 50; i++)
                {
                    var letter = DriveOf(handle);
                    if (letter != null) return letter;
                    await Task.Delay(100);
                }
                return null;
            }
            finally { CloseHandle(handle); }
        });
    }

    /// <summary>
    /// The drive root a source read through a drive is on: for an .iso the drive it is mounted on (mounting it if
    /// need be; failing that, an error), null for a folder or file that is read where it is.
    /// </summary>
    public async Task<string?> MountIfImageAsync(string sourcePath)
    {
        if (!Path.GetExtension(sourcePath).Equals(".iso", StringComparison.OrdinalIgnoreCase)) return null;
        return await MountIsoAsync(sourcePath) ?? throw new InvalidOperationException($"Failed to mount ISO: {sourcePath}");
    }

    /// <summary>The drive root of an image Windows already has mounted, or null.</summary>
    public string? GetMountedDriveLetter(string isoPath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = Open(isoPath);
        if (handle == IntPtr.Zero) return null;
        try { return DriveOf(handle); }
        finally { CloseHandle(handle); }
    }

    private static IntPtr Open(string isoPath)
    {
        var type = new VirtualStorageType { DeviceId = VIRTUAL_STORAGE_TYPE_DEVICE_ISO, VendorId = VendorMicrosoft };
        var parameters = new OpenParameters { Version = 1 };
        return OpenVirtualDisk(ref type, Path.GetFullPath(isoPath), VIRTUAL_DISK_ACCESS_READ, OPEN_VIRTUAL_DISK_FLAG_NONE, ref parameters, out var handle) == 0 ? handle : IntPtr.Zero;
    }

    // The attached image is a device such as \\.\CDROM1; the drive letter whose DOS device is \Device\CdRom1 is its drive.
    private static string? DriveOf(IntPtr handle)
    {
        int size = 1024;
        var physical = new StringBuilder(size);
        if (GetVirtualDiskPhysicalPath(handle, ref size, physical) != 0) return null;
        var device = "\\Device\\" + physical.ToString().Replace("\\\\.\\", "", StringComparison.Ordinal);
        var target = new StringBuilder(1024);
        foreach (var drive in DriveInfo.GetDrives())
        {
            var letter = drive.Name.Substring(0, 2);
            if (QueryDosDevice(letter, target, target.Capacity) > 0 && target.ToString().Equals(device, StringComparison.OrdinalIgnoreCase))
                return drive.Name;
        }
        return null;
    }
}
