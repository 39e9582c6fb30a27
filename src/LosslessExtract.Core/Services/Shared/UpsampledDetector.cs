namespace LosslessExtract.Core.Services.Shared;

/// <summary>Spectral reading of whether a hi-res stream was upsampled from a lower rate.</summary>
public static partial class UpsampledDetector
{
    /// <summary>The verdict for one stream or area.</summary>
    public sealed partial class Finding
    {
        public bool IsUpsampled { get; set; }
    }
}
