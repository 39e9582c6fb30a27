namespace LosslessExtract.Core.Models;

/// <summary>A track the user added in the cue editor (a split or an imported .cue entry).</summary>
public partial class UserCueTrack
{
    public string? Title { get; set; }
    public double StartSeconds { get; set; }
}
