/*
 * Handles a badge's Loaded event by reading the title item stored in the badge's Tag and awaiting
 * the view model's probe of that item's first stream. It then queues the item's badge refresh on
 * the view's dispatcher.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Windows.Storage.Pickers;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Preview;
using CommunityToolkit.Mvvm.Input;

namespace LosslessExtract.Views;

public sealed partial class MainView
{
    private async void MonoBadge_Loaded(object sender, RoutedEventArgs e)
    {
        // Loads from anything other than a Border whose Tag holds a TitleDisplayItem are ignored.
        if (sender is not Border border || border.Tag is not TitleDisplayItem item) return;
        var stream = item.FirstStream;
        // Items with no first stream, or a view that has no view model yet, get no probe and no
        // refresh.
        if (stream == null || ViewModel == null) return;

        await ViewModel.ProbeVideoTSMonoIfNeededAsync(item.ParentFile, stream);

        // The refresh is queued only after the probe's await completes, and the false return of
        // TryEnqueue is not checked.
        DispatcherQueue.TryEnqueue(item.RefreshMonoBadge);
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
