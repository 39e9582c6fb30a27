using LosslessExtract.Core.Utilities;

namespace LosslessExtract.Core.Services.Core;

/// <summary>
/// Where a helper program lives: on Windows the copy shipped beside the app in libs\{tool}\{arch}\ (as App does for
/// ffmpeg), otherwise (or when none is shipped) the program of that name on PATH.
/// </summary>
internal static class BundledTool
{
    public static string Find(string tool, string? siblingOf = null)
    {
        if (OperatingSystem.IsWindows())
        {
            var shipped = Path.Combine(AppContext.BaseDirectory, "libs", siblingOf ?? tool, PlatformHelper.GetArchitecture(), tool + ".exe");
            if (File.Exists(shipped)) return shipped;
        }
        return tool;
    }
}
