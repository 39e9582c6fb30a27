using System.Globalization;

namespace LosslessExtract.Core.Services.Shared;

/// <summary>
/// Reads decoded PCM for upsampling: a stream whose content stops at the band edge of a lower
/// standard rate (22.05/24 kHz for a 44.1/48 kHz original), with only a floor above it, was made
/// from that lower rate. The reading is a long-term power spectrum (Hann-windowed FFT frames,
/// silent frames left out), scanned upward for a sustained drop to the floor.
/// </summary>
public static partial class UpsampledDetector
{
    public sealed partial class Finding
    {
        public bool IsUpsampled { get; set; }
        public string Reason { get; set; } = string.Empty;
        public double NyquistKHz { get; set; }
        /// <summary>Top of the spectrogram grid, which is the Nyquist frequency of the analysed PCM.</summary>
        public double SpectrogramTopKHz { get; set; }
        /// <summary>Where the content drops to the floor for good.</summary>
        public double? ContentStopsKHz { get; set; }
        /// <summary>Highest frequency with anything at all above the floor.</summary>
        public double? AudioEndsKHz { get; set; }
        public double? BandwidthUsedFraction { get; set; }
        /// <summary>Level of the quiet passages (10th percentile of frame RMS), dBFS.</summary>
        public double? CapturedFloorDB { get; set; }
        public int ChannelsMeasured { get; set; }
        public int ChannelsAgreeing { get; set; }
        /// <summary>Share of non-zero samples that sit on the 16-bit grid.</summary>
        public double? BitGridFraction { get; set; }
        public int TracksMeasured { get; set; }
        public int TracksAffected { get; set; }
        public int TracksPlanned { get; set; }
        public List<TrackReading>? TrackReadings { get; set; }
        /// <summary>Row-major grid, one byte per cell, top row is the highest frequency.</summary>
        public byte[]? Spectrogram { get; set; }
        public int SpectrogramColumns { get; set; }
        public int SpectrogramRows { get; set; }
    }

    public sealed class TrackReading
    {
        public int Track { get; set; }
        public double? ContentStopsKHz { get; set; }
        public double? AudioEndsKHz { get; set; }
        public double? CapturedFloorDB { get; set; }
        public double? BitGridFraction { get; set; }
    }

    private const int FrameSize = 4096;
    private const double BandHz = 250;
    private const double SilentFrameDb = -90;
    private const int GridRows = 96, MaxGridColumns = 200;
    // Nyquist frequencies of the standard rates a hi-res stream may have been made from.
    internal static readonly double[] LowerBandEdgesKHz = [22.05, 24.0, 44.1, 48.0];
    // How far past a band edge a stop may read and still be that edge (resampler transition band).
    internal const double EdgeTolerance = 1.15;

    /// <summary>
    /// A DSD track votes "upsampled" when its content stops at a 44.1/48 kHz band edge and its quiet
    /// passages are quiet enough (below −60 dBFS) for the modulator noise not to hide content.
    /// </summary>
    public static bool DsdTrackVotes(double contentStopsKHz, double? capturedFloorDB)
        => contentStopsKHz <= 24.0 * EdgeTolerance && (capturedFloorDB is not double floor || floor < -60);

    /// <summary>
    /// Reads interleaved signed 32-bit PCM (full scale ±2³¹). Null when there is too little sound
    /// to read.
    /// </summary>
    public static Finding? Analyze(ReadOnlySpan<int> interleaved, int channels, int sampleRate)
    {
        if (channels <= 0 || sampleRate <= 0) return null;
        int frames = interleaved.Length / channels / FrameSize;
        if (frames == 0) return null;
        int half = FrameSize / 2;
        var window = new double[FrameSize];
        for (int i = 0; i < FrameSize; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameSize - 1));

        var channelPower = new double[channels][];
        for (int c = 0; c < channels; c++) channelPower[c] = new double[half];
        var framePower = new double[frames][];
        var frameRmsDb = new List<double>();
        int gated = 0;
        long nonZero = 0, onGrid = 0;
        var re = new double[FrameSize];
        var im = new double[FrameSize];

        for (int f = 0; f < frames; f++)
        {
            var combined = new double[half];
            bool loud = false;
            for (int c = 0; c < channels; c++)
            {
                double sumSq = 0;
                for (int i = 0; i < FrameSize; i++)
                {
                    int s = interleaved[(f * FrameSize + i) * channels + c];
                    if (s != 0) { nonZero++; if ((s & 0xFFFF) == 0) onGrid++; }
                    double x = s / 2147483648.0;
                    sumSq += x * x;
                    re[i] = x * window[i];
                    im[i] = 0;
                }
                double rmsDb = 10 * Math.Log10(sumSq / FrameSize + 1e-30);
                if (rmsDb > -150) frameRmsDb.Add(rmsDb);
                if (rmsDb < SilentFrameDb) continue;
                loud = true;
                Fft(re, im);
                for (int k = 0; k < half; k++)
                {
                    double p = re[k] * re[k] + im[k] * im[k];
                    channelPower[c][k] += p;
                    combined[k] += p / channels;
                }
            }
            framePower[f] = combined;
            if (loud) gated++;
        }
        if (gated == 0) return null;

        double nyquistKHz = sampleRate / 2000.0;
        var total = new double[half];
        for (int c = 0; c < channels; c++)
            for (int k = 0; k < half; k++) total[k] += channelPower[c][k] / channels;
        var reading = ReadSpectrum(total, sampleRate);

        int measured = 0, agreeing = 0;
        for (int c = 0; c < channels; c++)
        {
            if (channelPower[c].All(p => p == 0)) continue;
            measured++;
            if (ReadSpectrum(channelPower[c], sampleRate).Upsampled == reading.Upsampled) agreeing++;
        }

        frameRmsDb.Sort();
        var (grid, columns) = Spectrogram(framePower, half);
        return new Finding
        {
            IsUpsampled = reading.Upsampled,
            Reason = reading.Reason,
            NyquistKHz = nyquistKHz,
            SpectrogramTopKHz = nyquistKHz,
            ContentStopsKHz = reading.ContentStopsKHz,
            AudioEndsKHz = reading.AudioEndsKHz,
            BandwidthUsedFraction = Math.Min(1, reading.ContentStopsKHz / nyquistKHz),
            CapturedFloorDB = frameRmsDb.Count > 0 ? Math.Round(frameRmsDb[frameRmsDb.Count / 10], 1) : null,
            ChannelsMeasured = measured,
            ChannelsAgreeing = agreeing,
            BitGridFraction = nonZero >= 1000 ? (double)onGrid / nonZero : null,
            TracksMeasured = 1,
            TracksAffected = reading.Upsampled ? 1 : 0,
            TracksPlanned = 1,
            Spectrogram = grid,
            SpectrogramColumns = columns,
            SpectrogramRows = GridRows,
        };
    }

    private readonly record struct SpectrumReading(bool Upsampled, double ContentStopsKHz, double AudioEndsKHz, string Reason);

    private static SpectrumReading ReadSpectrum(double[] power, int sampleRate)
    {
        double nyquistKHz = sampleRate / 2000.0;
        double binHz = (double)sampleRate / FrameSize;
        int perBand = Math.Max(1, (int)Math.Round(BandHz / binHz));
        int bands = power.Length / perBand;
        var level = new double[bands];
        for (int b = 0; b < bands; b++)
        {
            double sum = 0;
            for (int k = b * perBand; k < (b + 1) * perBand; k++) sum += power[k];
            level[b] = 10 * Math.Log10(sum / perBand + 1e-30);
        }
        double KHz(int band) => (band + 1) * perBand * binHz / 1000;

        // Floor: the quietest stretch of the upper three quarters of the band (the region above a
        // cliff, the valley below DSD's noise hump, or the top of a naturally falling spectrum).
        var upper = Enumerable.Range(0, bands).Where(b => KHz(b) >= 0.25 * nyquistKHz && KHz(b) <= 0.97 * nyquistKHz)
            .Select(b => level[b]).OrderBy(l => l).ToList();
        var music = Enumerable.Range(0, bands).Where(b => KHz(b) >= 0.2 && KHz(b) <= Math.Min(16, 0.5 * nyquistKHz))
            .Select(b => level[b]).OrderBy(l => l).ToList();
        if (upper.Count == 0 || music.Count == 0) return new(false, nyquistKHz, nyquistKHz, "too short a band to read");
        double floor = upper[upper.Count / 20];
        double reference = music[music.Count * 9 / 10];
        double span = reference - floor;

        int audioEnds = bands - 1;
        while (audioEnds > 0 && level[audioEnds] < floor + 6) audioEnds--;
        if (span < 20)
            return new(false, nyquistKHz, nyquistKHz, "content fills the band");

        // Upward scan: content stops at the last band above the threshold before a drop that lasts 2 kHz.
        double threshold = floor + Math.Clamp(span / 3, 10, 30);
        int sustain = Math.Max(1, (int)Math.Ceiling(2000 / (perBand * binHz)));
        int stop = bands - 1;
        for (int b = 0, below = 0; b < bands; b++)
        {
            below = level[b] < threshold ? below + 1 : 0;
            if (below >= sustain && KHz(b - sustain + 1) > 1) { stop = b - sustain; break; }
        }
        // A soft resampler leaks images past the band edge; the stop is where the level first falls
        // 20 dB under the passband just below it, not where the leak finally reaches the floor.
        double Mean(double fromKHz, double toKHz)
        {
            var inRange = Enumerable.Range(0, bands).Where(b => KHz(b) > fromKHz && KHz(b) <= toKHz).Select(b => level[b]).ToList();
            return inRange.Count > 0 ? inRange.Average() : floor;
        }
        double passband = Mean(KHz(stop) - 8, KHz(stop) - 4);
        while (stop > 0 && level[stop] < passband - 20) stop--;
        double stopKHz = Math.Round(Math.Min(nyquistKHz, KHz(stop)), 2);

        // A cliff, not a slope: 40 dB or more between the kHz below the stop and the stretch 4 kHz above it.
        bool cliff = Mean(stopKHz - 2, stopKHz - 1) - Mean(stopKHz + 4, stopKHz + 5) >= 40;
        var edge = LowerBandEdgesKHz.Where(e => e <= 0.6 * nyquistKHz && stopKHz <= e * EdgeTolerance).DefaultIfEmpty(0).Min();
        bool upsampled = edge > 0 && cliff;
        var reason = upsampled
            ? string.Create(CultureInfo.InvariantCulture, $"content stops at {stopKHz:F1} kHz, the band of a {edge * 2:0.#} kHz original")
            : stopKHz >= 0.6 * nyquistKHz ? "content reaches into the high band" : "content fades out without a band-edge cliff";
        return new(upsampled, stopKHz, Math.Round(Math.Max(stopKHz, KHz(audioEnds)), 2), reason);
    }

    private static (byte[] Grid, int Columns) Spectrogram(double[][] framePower, int half)
    {
        int frames = framePower.Length;
        int columns = Math.Min(frames, MaxGridColumns);
        var cells = new double[GridRows * columns];
        for (int col = 0; col < columns; col++)
        {
            int f0 = col * frames / columns, f1 = Math.Max(f0 + 1, (col + 1) * frames / columns);
            for (int row = 0; row < GridRows; row++)
            {
                // Row 0 is the top of the image, so it holds the highest frequencies.
                int k0 = (GridRows - 1 - row) * half / GridRows, k1 = (GridRows - row) * half / GridRows;
                double sum = 0;
                for (int f = f0; f < f1; f++)
                    for (int k = k0; k < k1; k++) sum += framePower[f][k];
                cells[row * columns + col] = 10 * Math.Log10(sum / ((f1 - f0) * (k1 - k0)) + 1e-30);
            }
        }
        double peak = cells.Max();
        // 100 dB of range below the loudest cell spread over the byte.
        return (cells.Select(l => (byte)Math.Clamp((l - (peak - 100)) / 100 * 255, 0, 255)).ToArray(), columns);
    }

    /// <summary>In-place iterative radix-2 FFT; the length must be a power of two.</summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2 * Math.PI / len;
            double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
            for (int i = 0; i < n; i += len)
            {
                double cRe = 1, cIm = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = a + len / 2;
                    double tRe = re[b] * cRe - im[b] * cIm, tIm = re[b] * cIm + im[b] * cRe;
                    re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                    re[a] += tRe; im[a] += tIm;
                    (cRe, cIm) = (cRe * wRe - cIm * wIm, cRe * wIm + cIm * wRe);
                }
            }
        }
    }
}
