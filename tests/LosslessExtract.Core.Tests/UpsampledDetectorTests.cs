/*
 * Tests upsampling detection. ffmpeg builds 96 kHz, 32-bit FLACs from synthetic sources and
 * UpsampledProbeService probes them: a band filled only to 24 kHz reads as upsampled, wideband
 * noise does not, and silence gives no finding. DVD-Audio LPCM sectors, built by hand and probed
 * from memory, check the same reading on a 16-bit grid. A theory pins down when a DSD track votes.
 */
using System.Buffers.Binary;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Tests;

public class UpsampledDetectorTests
{
    /// <summary>
    /// Every test file ends up at 96 kHz in 32-bit FLAC, whatever rate the source had.
    /// </summary>
    private static string Make(string name, string source) =>
        MediaTools.MakeMedia($"upsample_{name}.flac", "-f", "lavfi", "-i", source, "-ar", "96000", "-c:a", "flac", "-sample_fmt", "s32");

    [Fact]
    public async Task BandOfA48kSourceResampledTo96kReadsUpsampled()
    {
        // Noise and a tone made at 48 kHz fill the band up to 24 kHz, then ffmpeg resamples to 96 kHz.
        var path = Make("48k", "anoisesrc=r=48000:a=0.3:c=white:d=8:seed=1,volume=0.5[n];sine=f=1000:r=48000:d=8[s];[n][s]amix=inputs=2");
        try
        {
            var finding = (await UpsampledProbeService.Shared.ProbeAsync(path, null)).Finding!;

            Assert.True(finding.IsUpsampled, finding.Reason);
            // The band edge has to fall between 22 and 27.6 kHz (24 × 1.15).
            Assert.InRange(finding.ContentStopsKHz!.Value, 22, 24 * 1.15);
            // 48 kHz is the Nyquist frequency of the 96 kHz file.
            Assert.Equal(48, finding.NyquistKHz);
            // The spectrogram is one flat array of columns × rows values.
            Assert.Equal(finding.SpectrogramColumns * finding.SpectrogramRows, finding.Spectrogram!.Length);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task WidebandNoiseAt96kIsNotUpsampled()
    {
        var path = Make("96k", "anoisesrc=r=96000:a=0.3:c=white:d=8:seed=2");
        try
        {
            var finding = (await UpsampledProbeService.Shared.ProbeAsync(path, null)).Finding!;

            Assert.False(finding.IsUpsampled, finding.Reason);
            // Content has to reach above 40 kHz.
            Assert.True(finding.ContentStopsKHz > 40);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task SilenceGivesNoReading()
    {
        var path = Make("silent", "anullsrc=r=96000:cl=stereo:d=3");
        // Silence has nothing to measure, so the finding is null.
        try { Assert.Null((await UpsampledProbeService.Shared.ProbeAsync(path, null)).Finding); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task DvdAudioLpcmBlockOfA48kBandReadsUpsampledOn16BitGrid()
    {
        // 16-bit stereo at 96 kHz, band-limited at 48 kHz, packed into AOB sectors as DVD-Audio LPCM.
        var path = Make("dvda", "anoisesrc=r=48000:a=0.3:d=4:seed=3");
        byte[] pcm;
        // Decodes to raw 16-bit big-endian stereo PCM, the sample layout these LPCM sectors carry.
        try { pcm = MediaTools.RunBytes("ffmpeg", "-v", "error", "-i", path, "-ac", "2", "-f", "s16be", "-"); }
        finally { File.Delete(path); }

        // 14-byte pack header + 9-byte PES header + 12-byte private header = 35, leaving 2013
        // bytes of PCM per 2048-byte sector.
        const int header = 14 + 9 + 12, perSector = 2048 - header;
        // Rounds up to whole sectors; the unused tail of the last sector stays zero.
        var block = new byte[(pcm.Length + perSector - 1) / perSector * 2048];
        for (int s = 0, at = 0; at < pcm.Length; s++, at += perSector)
        {
            var b = block.AsSpan(s * 2048, 2048);
            b[2] = 1; b[3] = 0xBA;                                   // pack header, no stuffing
            b[16] = 1; b[17] = 0xBD;                                 // private stream 1
            // The PES length counts the bytes after the length field, which ends at offset 20:
            // 2048 − 20 = 2028.
            BinaryPrimitives.WriteUInt16BigEndian(b[18..], 2048 - 20);
            b[20] = 0x81;                                            // PES header, no extra bytes
            b[23] = 0xA0;                                            // LPCM substream
            BinaryPrimitives.WriteUInt16BigEndian(b[27..], 8);       // rest of the private header
            b[31] = 0x10;                                            // 16-bit, 96 kHz
            b[33] = 1;                                               // stereo
            pcm.AsSpan(at, Math.Min(perSector, pcm.Length - at)).CopyTo(b[header..]);
        }

        // Probes the sectors straight from memory; the AOB name goes along with them.
        var finding = (await UpsampledProbeService.Shared.ProbeRawTrackBlocksAsync([block], "ATS_01_1.AOB")).Finding!;

        Assert.True(finding.IsUpsampled, finding.Reason);
        Assert.Equal(48, finding.NyquistKHz);
        // Nearly every sample must sit on the 16-bit grid even though the detector sees it as
        // LPCM.
        Assert.True(finding.BitGridFraction > 0.99);
    }

    /// <summary>
    /// A band edge at 22 kHz votes only with a floor as low as −80 dB; a −40 dB floor or an edge at
    /// 35 kHz gives no vote.
    /// </summary>
    [Theory]
    [InlineData(22.0, -80.0, true)]
    [InlineData(22.0, -40.0, false)]
    [InlineData(35.0, -80.0, false)]
    public void DsdTrackVotesOnlyForAQuietBandEdge(double kHz, double floor, bool votes)
        => Assert.Equal(votes, UpsampledDetector.DsdTrackVotes(kHz, floor));
}
