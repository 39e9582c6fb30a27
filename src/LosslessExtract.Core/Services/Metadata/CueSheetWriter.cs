using System.Text;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>Writes the single-file .cue sheet of a gapless extraction, in the form CueSheetParser reads.</summary>
public static class CueSheetWriter
{
    public static string Write(string audioFileName, IEnumerable<CueSheetParser.CueTrack> tracks)
    {
        var sheet = new StringBuilder($"FILE \"{audioFileName}\" WAVE\r\n");
        int number = 0;
        long previous = -1;
        foreach (var track in tracks)
        {
            // Starts snap to the 75 Hz frame grid; a mark on the frame of the one before it would be an empty track,
            // and a sheet holds at most 99 tracks.
            var frames = (long)Math.Round(Math.Max(0, track.Start) * 75);
            if (frames <= previous || number == 99) continue;
            previous = frames;
            sheet.Append($"  TRACK {++number:D2} AUDIO\r\n");
            // A cue string cannot hold a double quote.
            if (!string.IsNullOrWhiteSpace(track.Title)) sheet.Append($"    TITLE \"{track.Title.Replace('"', '\'')}\"\r\n");
            sheet.Append($"    INDEX 01 {frames / 4500:D2}:{frames / 75 % 60:D2}:{frames % 75:D2}\r\n");
        }
        return sheet.ToString();
    }
}
