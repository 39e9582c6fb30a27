namespace LosslessExtract.Core.Services.Preview;

/// <summary>One decoded picture of a preview session: BGRA, Width*Height*4 bytes, shown at Time (seconds on the
/// player's clock).</summary>
public sealed record DvdFrame(byte[] Bgra, int Width, int Height, double Time);

/// <summary>A decoded subtitle or menu highlight as a BGRA picture the size of the video, shown from Start to End
/// (seconds on the player's clock). Bgra null means nothing is shown.</summary>
public sealed record DvdSubtitleBitmap(byte[]? Bgra, int Width, int Height, double Start, double End);
