namespace LosslessExtract.Core.Models;

/// <summary>
/// What an inline rename edits: the key says the kind and position
/// ("cd_artist_{id}", "cd_album_{id}", "cd_{id}_track_{n}", "audioTS_{t}_{c}", "sacd_{n}", "bdmv_{s}_{c}", "mkv_{s}_{c}").
/// </summary>
public partial class ChapterEditInfo
{
    public required string EditKey { get; init; }
    public required MediaFile File { get; init; }
    public string CurrentTitle { get; init; } = "";
}
