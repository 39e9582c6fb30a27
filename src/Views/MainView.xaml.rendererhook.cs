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
        if (_closed) return;
        EnsurePreviewSurfaceCreated(width, height);
        if (_previewSurface is not null)
        {
            _previewSurface.SubmitFrame(bgraPixels, width, height);
        }
    }

    private async void OnRendererAvailabilityChanged(bool available)
    {
        // Force a re-evaluation of every file's audio-format row visibility
        // by ping-ponging IsHandbrakeFile around its current value.
        //
        // The notification can arrive on a thread-pool thread, so the
        // property setters are marshalled back to the UI thread.
        if (_closed) return;
        // ConfigureAwait(false) leaves the continuation off the UI thread, which is why the loop
        // below is queued onto the dispatcher.
        await ViewModel.CheckLicenseActivationAsync().ConfigureAwait(false);
        DispatcherQueue.TryEnqueue(() =>
        {
            // Close may happen while the work is queued, so the flag is checked again.
            if (_closed) return;
            foreach (var file in ViewModel.Files)
            {
                bool previousValue = file.IsHandbrakeFile;
                // Setting the value to its opposite and back raises two change notifications and
                // ends on the same value.
                file.IsHandbrakeFile = !previousValue;
                file.IsHandbrakeFile = previousValue;
            }
        });
    }
}
