using ZXing;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>
/// Reads the retail barcode (EAN-13, EAN-8, UPC-A, UPC-E) printed on a disc's case from one camera
/// frame. Other symbologies are not looked for: only these name a release.
/// </summary>
public static class BarcodeDecoder
{
    /// <summary>The digits of the barcode in a BGRA frame, or null when none is readable.</summary>
    public static string? Decode(byte[] bgra, int width, int height)
    {
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options =
            {
                TryHarder = true,
                PossibleFormats = new[] { BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E }
            }
        };
        var result = reader.Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
        return result?.Text is { Length: > 0 } digits && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}
