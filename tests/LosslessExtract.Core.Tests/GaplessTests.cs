using System.Buffers.Binary;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Tests;

public class GaplessTests
{
    [Fact]
    public async Task GaplessSacdTracksBecomeOneDsfOfTheirJointLength()
    {
        using var disc = new SacdTests();
        var iso = disc.BuildImage(out _);
        var streams = SACDExtractor.Analyze(iso);
        var dsf = Path.Combine(Path.GetDirectoryName(iso)!, "01 - Album (2CH).dsf");
        // streams[1] as the last argument is joined onto streams[0], so the one file must hold
        // both tracks. Offset 64 is the DSF fmt chunk's 64-bit sample count per channel.
        var result = await new SACDExtractor(new FFmpegService()).ExtractTrackAsync(iso, streams[0], OutputFormat.DSF, dsf, null, default, streams[1]);
        Assert.True(result.Success, result.Error);
        // Track 1 holds two frames and track 2 one: three 4704-byte frames per channel, 8 samples a byte.
        Assert.Equal(3 * 4704 * 8L, BinaryPrimitives.ReadInt64LittleEndian(File.ReadAllBytes(dsf).AsSpan(64)));
    }
}
