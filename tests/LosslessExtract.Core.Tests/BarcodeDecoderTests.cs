/*
 * Checks that BarcodeDecoder finds an EAN-13 drawn small into a raw four-bytes-per-pixel grey
 * frame, and that an all-zero frame gives null.
 */
using LosslessExtract.Core.Services.Identification;
using ZXing;

namespace LosslessExtract.Core.Tests;

public class BarcodeDecoderTests
{
    [Fact]
    public void AnEan13InACameraFrameIsRead()
    {
        // The code is drawn dark-on-light into a larger grey frame, as a case held up to a webcam.
        var matrix = new MultiFormatWriter().encode("4006381333931", BarcodeFormat.EAN_13, 380, 120);
        const int width = 640, height = 360, left = 130, top = 120;
        var frame = Enumerable.Repeat((byte)0xB0, width * height * 4).ToArray();
        for (int y = 0; y < matrix.Height; y++)
        for (int x = 0; x < matrix.Width; x++)
        {
            // For example, x = 0 and y = 0 give ((120 × 640) + 130) × 4 = 307720, the code's
            // top-left pixel.
            var i = ((top + y) * width + left + x) * 4;
            var value = matrix[x, y] ? (byte)0x10 : (byte)0xF0;
            frame[i] = frame[i + 1] = frame[i + 2] = value;
            frame[i + 3] = 0xFF;
        }

        Assert.Equal("4006381333931", BarcodeDecoder.Decode(frame, width, height));
        Assert.Null(BarcodeDecoder.Decode(new byte[width * height * 4], width, height));
    }
}
