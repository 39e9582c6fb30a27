namespace LosslessExtract.Core.Models;

/// <summary>What kind of source a path is, as the disc analyzer detects it.</summary>
public enum DiscType
{
    Unknown,
    SACD,
    BluRay,
    DVD,
    IsoDVD,
    AudioCD,
    MKV,
    IsoMKV
}
