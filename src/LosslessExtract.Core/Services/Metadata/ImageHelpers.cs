namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Picture formats by their magic bytes, as the metadata store keeps artwork (JPEG or PNG only).
/// </summary>
public static class XMLMetadataManager
{
    /// <summary>".jpg" or ".png" from the image's first bytes; null for anything else.</summary>
    public static string? DetectImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return ".jpg";
        if (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return ".png";
        return null;
    }
}

/// <summary>
/// Readies a picture for an ID3 APIC frame.
/// </summary>
public static class ImageConverter
{
    /// <summary>
    /// ID3v2 carries JPEG and PNG as they are, so the bytes pass through; the MIME type follows the
    /// picture's real format (its magic bytes), falling back to what the caller says it is.
    /// </summary>
    public static (byte[] Bytes, string MimeType) ConvertForID3(byte[] bytes, bool isPng)
    {
        var ext = XMLMetadataManager.DetectImageExtension(bytes) ?? (isPng ? ".png" : ".jpg");
        return (bytes, ext == ".png" ? "image/png" : "image/jpeg");
    }
}

/// <summary>"1 chapter", "12 chapters".</summary>
public static class ChapterCountFormatter
{
    public static string Format(int count) => count == 1 ? "1 chapter" : $"{count} chapters";
}
