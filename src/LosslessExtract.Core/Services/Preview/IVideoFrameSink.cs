namespace LosslessExtract.Core.Services.Preview;

/// <summary>
/// Receives the plate's picture from <see cref="VideoPreviewService"/>. Calls come from a worker thread; the sink
/// marshals to its own thread. A session fixes the picture size; frames and overlays of an older session are dropped.
/// </summary>
public interface IVideoFrameSink
{
    void BeginSession(int sessionId, int pixelWidth, int pixelHeight);

    /// <summary>
    /// <paramref name="bgraFrame"/> is pixelWidth*pixelHeight*4 bytes; the producer reuses the buffer only after
    /// <paramref name="onConsumed"/> has run, which the sink calls exactly once.
    /// </summary>
    void PublishFrame(int sessionId, byte[] bgraFrame, Action onConsumed);

    void ClearPicture();

    /// <summary>A subtitle or menu highlight over the picture; null clears it.</summary>
    void PublishOverlay(int sessionId, byte[]? bgra, int pixelWidth, int pixelHeight);
}
