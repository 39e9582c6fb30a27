using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Disc.Ripping;

/// <summary>
/// Rips audio CD tracks: reads the track's CD-DA sectors (2352 bytes, 588 stereo 16-bit samples each) through the
/// drive, shifted by the drive's read offset, and encodes them with ffmpeg.
/// </summary>
public class CDExtractor
{
    public const int SectorBytes = 2352;
    private const int SectorsPerRead = 26;

    private readonly FFmpegService _ffmpeg;

    public CDExtractor(FFmpegService ffmpeg) => _ffmpeg = ffmpeg;

    /// <summary>
    /// Rips sectors <paramref name="startLba"/>..<paramref name="endLba"/> (inclusive). <paramref name="readAudio"/> is the
    /// drive's READ CD (lba, count, buffer) → success. A positive <paramref name="readOffsetSamples"/> means the drive
    /// delivers samples that many early, so the read window moves later by that many samples; samples outside
    /// the disc's audio (before LBA 0 or at/after <paramref name="leadOutLba"/>) are silence.
    /// </summary>
    public Task<ExtractionResult> ExtractTrackAsync(Func<int, int, byte[], bool> readAudio, int startLba, int endLba, int leadOutLba,
        int readOffsetSamples, OutputFormat format, string outputPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var stream = new AudioStream { CodecName = "pcm_s16le", BitDepth = "16", Channels = 2, SampleRate = "44100", Duration = (endLba - startLba + 1) / 75.0 };
        var input = new[] { "-f", "s16le", "-ar", "44100", "-ac", "2", "-i", "pipe:0" };
        return OutputTarget.ExtractAsync(_ffmpeg, input, "0:a:0", null, null, format,
            stream, outputPath, progress, cancellationToken, async (stdin, ct) =>
            {
                long first = (long)startLba * SectorBytes + readOffsetSamples * 4L;
                long total = (long)(endLba - startLba + 1) * SectorBytes;
                for (long done = 0; done < total;)
                {
                    ct.ThrowIfCancellationRequested();
                    int chunk = (int)Math.Min(total - done, SectorsPerRead * SectorBytes);
                    var bytes = ReadBytes(readAudio, first + done, chunk, leadOutLba);
                    await stdin.WriteAsync(bytes, ct);
                    done += chunk;
                }
            });
    }

    /// <summary>Bytes [<paramref name="from"/>, from+count) of the disc's audio, as the drive reads them.</summary>
    public static byte[] ReadBytes(Func<int, int, byte[], bool> readAudio, long from, int count, int leadOutLba)
    {
        var result = new byte[count];
        long firstSector = Math.Max(0, from / SectorBytes - (from < 0 ? 1 : 0));
        long lastSector = Math.Min(leadOutLba - 1, (from + count - 1) / SectorBytes);
        if (lastSector < firstSector) return result;
        int sectors = (int)(lastSector - firstSector + 1);
        var buffer = new byte[sectors * SectorBytes];
        if (!readAudio((int)firstSector, sectors, buffer))
            throw new IOException($"The drive could not read sectors {firstSector}-{lastSector}.");
        long bufferStart = firstSector * SectorBytes;
        long copyFrom = Math.Max(from, bufferStart), copyTo = Math.Min(from + count, bufferStart + buffer.Length);
        if (copyTo > copyFrom)
            Array.Copy(buffer, copyFrom - bufferStart, result, copyFrom - from, copyTo - copyFrom);
        return result;
    }
}
