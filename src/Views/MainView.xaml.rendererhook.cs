using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Dispatching;

namespace LosslessExtract.Views;

/// <summary>
/// Video frame sink wiring.
/// </summary>
public sealed partial class MainView
{
    /// <summary>
    /// Called by the video renderer off the main thread. Ensures the preview
    /// surface element exists, then forwards the frame to it.
    /// </summary>
    private void OnFrameReady(byte[] bgraPixels, int width, int height)
    {
        // The frame is dropped after close so no surface is created for a closed view.
        // The plate hover exists from Loaded to Unloaded, so its absence marks a closed view.
        if (_plateHover is null) return;
        if (_videoBitmap is null || _videoWidth != width || _videoHeight != height) BeginSession(_videoSessionId, width, height);
        // This entry point takes no release callback, so the consumed callback has nothing to hand back.
        PublishFrame(_videoSessionId, bgraPixels, () => { });
    }
}
