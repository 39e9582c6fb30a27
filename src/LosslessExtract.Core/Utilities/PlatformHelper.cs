using System.Runtime.InteropServices;

namespace LosslessExtract.Core.Utilities;

public static class PlatformHelper
{
    /// <summary>The folder name of the bundled ffmpeg build for this process: "x64", "x86" or "arm64".</summary>
    public static string GetArchitecture() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        _ => "x64",
    };
}
