namespace LosslessExtract.Core.Models;

/// <summary>
/// Menu entry points of a DVD-Audio disc (the AUDIO_TS menu domain), as the DVD-Audio extractor parses them.
/// </summary>
public partial class DvdaMenuTargets
{
    public bool HasMenu { get; set; }
}
