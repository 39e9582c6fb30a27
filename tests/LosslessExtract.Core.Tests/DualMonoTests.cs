using LosslessExtract.Core.Services.Core;

namespace LosslessExtract.Core.Tests;

public class DualMonoTests
{
    private static async Task<bool?> DetectAsync(string pan)
    {
        var path = MediaTools.MakeMedia("mono_probe.wav", "-f", "lavfi", "-i", "anoisesrc=r=48000:a=0.3:d=3:seed=4", "-f", "lavfi", "-i", "sine=f=440:r=48000:d=3",
            "-filter_complex", $"[0][1]amerge=inputs=2,pan=stereo|{pan}", "-c:a", "pcm_s24le");
        try { return await new FFmpegService().DetectMonoAsync(path, "a:0"); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task StereoWithIdenticalChannelsIsDualMono()
        => Assert.True(await DetectAsync("c0=c0+c1|c1=c0+c1"));

    [Fact]
    public async Task StereoWithDifferentChannelsIsNot()
        => Assert.False(await DetectAsync("c0=c0|c1=c1"));
}
