/*
 * Starts extraction from the extract button by handing off to the view model's asynchronous
 * extract operation.
 */
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    private void OnExtractClick(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once, and nothing runs when no view model
        // is set.
        _ = ViewModel?.ExtractAsync();
    }
}
