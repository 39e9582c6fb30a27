namespace LosslessExtract.Core.Models;

/// <summary>One album ("set") inside an SACD area, offered when an area holds more than one.</summary>
public partial class SACDAlbumOption
{
    public List<AudioStream> Tracks { get; set; } = new();
    /// <summary>Null until identified (e.g. "Stereo", "Mono").</summary>
    public string? Label { get; set; }
    /// <summary>Total length in seconds.</summary>
    public double Duration { get; set; }

    public string TrackRange
    {
        get
        {
            var numbers = Tracks.Select(t => t.TrackNumber ?? t.Index + 1).OrderBy(n => n).ToList();
            if (numbers.Count == 0) return "No tracks";
            return numbers.Count == 1 ? $"Track {numbers[0]}" : $"Tracks {numbers[0]}–{numbers[^1]}";
        }
    }
}
