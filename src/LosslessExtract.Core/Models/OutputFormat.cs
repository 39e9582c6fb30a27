namespace LosslessExtract.Core.Models;

/// <summary>Output container/codec of an extracted track. BestAvailable lets the extractor pick per source.</summary>
public enum OutputFormat
{
    MKA,
    M4A,
    FLAC,
    WAV,
    DSC,
    DSF,
    DFF,
    ALAC,
    BestAvailable
}
