namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// The title keys of one group of a source (a CD's tracks, an SACD area, a DVD title, a Blu-ray
/// playlist, an MKV's chapters), in play order, with the context its album fields are scoped by.
/// </summary>
public sealed class ChapterKeySet
{
    public ChapterKeySet(string label, IReadOnlyList<string> keys, string? groupContext)
    {
        Label = label;
        Keys = keys;
        GroupContext = groupContext;
    }

    public string Label { get; }
    public IReadOnlyList<string> Keys { get; }
    public string? GroupContext { get; }
}
