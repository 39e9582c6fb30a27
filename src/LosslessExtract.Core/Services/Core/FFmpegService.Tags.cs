using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Core;

public partial class FFmpegService
{
    /// <summary>
    /// Writes tags, and the cover when given, into an extracted FLAC, M4A, MKA or WAV file. ffmpeg
    /// copies the streams into a new file beside it (no re-encoding), which then replaces the
    /// original; on failure or cancellation the original is left as it was.
    /// </summary>
    public async Task WriteTagsAsync(string path, AudioTags tags, CancellationToken cancellationToken,
        IProgress<double>? progress = null, IReadOnlyDictionary<string, string>? moreTags = null)
    {
        progress?.Report(0);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var temp = Path.Combine(Path.GetDirectoryName(path) ?? ".", $".{Path.GetFileNameWithoutExtension(path)}.tagging{extension}");
        string? coverFile = null;
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", path };
        try
        {
            var artwork = tags.Artwork is { Length: > 0 } ? tags.Artwork : null;
            bool png = artwork is { Length: > 4 } && artwork[0] == 0x89 && artwork[1] == (byte)'P';
            if (artwork is not null && extension != ".wav")
            {
                coverFile = Path.Combine(Path.GetTempPath(), $"cover-{Guid.NewGuid():N}{(png ? ".png" : ".jpg")}");
                await File.WriteAllBytesAsync(coverFile, artwork, cancellationToken);
            }

            if (coverFile is not null && extension == ".mka")
            {
                // Matroska carries a cover as a file attachment, named as players look for it.
                args.AddRange(["-map", "0:a", "-attach", coverFile,
                    "-metadata:s:t", $"mimetype={(png ? "image/png" : "image/jpeg")}",
                    "-metadata:s:t", $"filename=cover{(png ? ".png" : ".jpg")}"]);
            }
            else if (coverFile is not null)
            {
                // FLAC and MP4 carry it as an attached picture; the file's old cover is dropped.
                args.AddRange(["-i", coverFile, "-map", "0:a", "-map", "1:0",
                    "-disposition:v:0", "attached_pic", "-metadata:s:v:0", "comment=Cover (front)"]);
            }
            else
            {
                args.AddRange(["-map", "0"]);
            }
            args.AddRange(["-c", "copy"]);

            void Tag(string key, string? value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    args.AddRange(["-metadata", $"{key}={value}"]);
                }
            }
            Tag("title", tags.Title);
            Tag("artist", tags.Artist);
            Tag("album", tags.Album);
            Tag("album_artist", tags.AlbumArtist);
            Tag("track", tags.Track > 0 ? tags.Track.ToString() : null);
            Tag("date", tags.Year?.ToString());
            Tag("genre", tags.Genre);
            foreach (var (key, value) in moreTags ?? new Dictionary<string, string>()) Tag(key, value);
            args.Add(temp);

            var run = await RunAsync(FFmpegPath, args, null, null, cancellationToken);
            if (run.ExitCode != 0)
            {
                throw new InvalidOperationException($"ffmpeg could not write tags: {LastLine(run.StdErr)}");
            }
            File.Move(temp, path, overwrite: true);
            progress?.Report(1);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            if (coverFile is not null && File.Exists(coverFile))
            {
                File.Delete(coverFile);
            }
        }
    }

    /// <summary>Measures a file's track gain and peak with ffmpeg's replaygain filter and writes them into its tags.</summary>
    public async Task AddReplayGainAsync(string path, CancellationToken cancellationToken)
    {
        var run = await RunAsync(FFmpegPath, ["-hide_banner", "-nostdin", "-i", path, "-map", "0:a:0", "-af", "replaygain", "-f", "null", "-"],
            null, null, cancellationToken);
        var gain = Regex.Match(run.StdErr, @"track_gain = (\S+ dB)");
        var peak = Regex.Match(run.StdErr, @"track_peak = (\S+)");
        if (run.ExitCode != 0 || !gain.Success || !peak.Success)
            throw new InvalidOperationException($"ffmpeg could not measure ReplayGain: {LastLine(run.StdErr)}");
        await WriteTagsAsync(path, new AudioTags(null, null, null, null, 0, null, null, null), cancellationToken, null,
            new Dictionary<string, string> { ["REPLAYGAIN_TRACK_GAIN"] = gain.Groups[1].Value, ["REPLAYGAIN_TRACK_PEAK"] = peak.Groups[1].Value });
    }
}
