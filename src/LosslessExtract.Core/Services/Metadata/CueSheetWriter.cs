using System.Text;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>Writes the single-file .cue sheet of a gapless extraction, in the form CueSheetParser reads.</summary>
public static class CueSheetWriter
{
    public static string Write(string audioFileName, IEnumerable<CueSheetParser.CueTrack> tracks)
    {
        var sheet = new StringBuilder($"FILE \"{audioFileName}\" WAVE\r\n");
        int number = 0;
        // Starts snap to the 75 Hz frame grid (one before the file's start to its first frame); of marks on one frame the
        // earlier ones would be empty tracks (a chapter with no audio in the file), so the last stands. A sheet holds at most 99 tracks.
        var marks = tracks.Select(t => (Frames: (long)Math.Round(Math.Max(0, t.Start) * 75), t.Title)).ToList();
        for (int i = 0; i < marks.Count && number < 99; i++)
        {
            var (frames, title) = marks[i];
            if (i + 1 < marks.Count && marks[i + 1].Frames <= frames) continue;
            sheet.Append($"  TRACK {++number:D2} AUDIO\r\n");
            // A cue string cannot hold a double quote.
            if (!string.IsNullOrWhiteSpace(title)) sheet.Append($"    TITLE \"{title.Replace('"', '\'')}\"\r\n");
            sheet.Append($"    INDEX 01 {frames / 4500:D2}:{frames / 75 % 60:D2}:{frames % 75:D2}\r\n");
        }
        return sheet.ToString();
    }
}
