using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;

namespace LosslessExtract.Views;

/// <summary>
/// Keyboard handling for the video preview.
/// </summary>
public sealed partial class MainView
{
    protected override void OnPreviewKeyDown(KeyRoutedEventArgs e)
    {
        // Intercept spacebar specifically for the video preview
        if (e.Key == Windows.System.VirtualKey.Space)
        {
            // Only toggle if the preview player is actually active
            if (IsVideoPictureUp)
            {
                // Space is handled only while the preview is active; otherwise it goes on to the
                // base handler.
                ViewModel?.TogglePause();
                e.Handled = true;
                return;
            }
        }

        base.OnPreviewKeyDown(e);
    }
}
