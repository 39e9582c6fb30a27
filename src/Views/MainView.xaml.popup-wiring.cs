using LosslessExtract.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// Click-triggered popups, shown through SafeContentDialog.
/// </summary>
public sealed partial class MainView
{
    // YouTube + Chapters popups. Content is prepared by the VM when an
    // extraction completes.

    private async void YouTubeFileLink_Click(object sender, RoutedEventArgs e)
    {
        await SafeContentDialog.ShowAsync(
            ViewModel.LastYouTubeFile ?? new MediaFile { SourcePath = ViewModel.OutputDirectory },
            this.XamlRoot);
    }

    private async void ChaptersFileLink_Click(object sender, RoutedEventArgs e)
    {
        await SafeContentDialog.ShowAsync(
            ViewModel.LastChaptersFile ?? new MediaFile { SourcePath = ViewModel.OutputDirectory },
            this.XamlRoot);
    }
}
