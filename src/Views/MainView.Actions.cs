/*
 * Code-behind actions for the main view: file pickers, dialogs, a support contact link,
 * licence-gated tag search, title stream probing and album artwork display. Each picker is tied to
 * the app's main window handle before it is shown, and the chosen paths go to the view model or to
 * a verification dialog. The tag search handlers check the view model's licence flag before they
 * prepare the tag panel. When a title stream row loads, its mono probe, badge refresh and stream
 * probe run in a fixed order.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    private async Task AddIsoFilesAsync()
    {
        // With no view model, the method returns without showing a picker.
        if (ViewModel != null)
        {
            var picker = new FileOpenPicker();
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add(".iso");
            picker.FileTypeFilter.Add(".mkv");
            picker.FileTypeFilter.Add(".dsf");
            picker.FileTypeFilter.Add(".dff");

            // A desktop WinUI picker needs an owner window handle; if MainWindow is null, that
            // setup is skipped.
            var window = App.Current.MainWindow;
            if (window != null)
            {
                var windowHandle = WindowNative.GetWindowHandle(window);
                InitializeWithWindow.Initialize(picker, windowHandle);
            }

            // A cancelled picker yields null or an empty list, so nothing is added.
            var files = await picker.PickMultipleFilesAsync();
            if (files != null && files.Count > 0)
            {
                // Every file gets the same flag, so picking one file passes true and picking three
                // passes false for each of them.
                var singleSelection = files.Count == 1;
                foreach (var file in files)
                {
                    // Files are awaited one at a time, so they are added in the order the picker
                    // returned them.
                    await ViewModel.AddFileAsync(file.Path, true, singleSelection);
                }
            }
        }
    }

    /// <summary>
    /// Shows the overwrite dialog and returns the user's choice, together with an overwrite mode when the choice applies to all files.
    /// </summary>
    private async Task<(OverwriteDialogResult Result, OverwriteMode? Mode)> PromptOverwriteAsync(string filePath)
    {
        var overwriteDialog = new OverwriteDialog(filePath);
        var dialog = new ContentDialog { Content = overwriteDialog, XamlRoot = XamlRoot };
        // Zero padding lets the overwrite content fill the dialog edge to edge.
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        // The content gets a reference to its hosting dialog, and its Result is read only after
        // ShowAsync finishes.
        overwriteDialog.SetHostDialog(dialog);
        await dialog.ShowAsync();
        // ConfirmAll returns (ConfirmAll, Overwrite), and any other choice returns the result with
        // a null mode.
        var mode = overwriteDialog.Result == OverwriteDialogResult.ConfirmAll ? OverwriteMode.Overwrite : (OverwriteMode?)null;
        return (overwriteDialog.Result, mode);
    }

    private async void HomeBugButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // LaunchUriAsync returns false when no mail handler is registered, and that case gets
            // its own message.
            var launched = await Launcher.LaunchUriAsync(new Uri("mailto:support@helpdesk.example"));
            if (!launched)
            {
                await new ContentDialog
                {
                    Title = "Contact Support",
                    Content = "No email client configured.\nPlease email us at: support@helpdesk.example",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                }.ShowAsync();
            }
        }
        catch (Exception)
        {
            await new ContentDialog
            {
                Title = "Contact Support",
                Content = "Unable to open email client.\nPlease email us at: support@helpdesk.example",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            }.ShowAsync();
        }
    }

    private async void AiMetadataSearchFromContextMenu_Click(object sender, RoutedEventArgs e)
    {
        // Senders whose Tag is not a MediaFile are ignored.
        if (sender is FrameworkElement { Tag: MediaFile file })
        {
            // Unlicensed users see the licence alert flag set and get no dialog.
            if (!ViewModel.IsLicensed)
            {
                ViewModel.ShowingLicenseRequiredAlert = true;
                return;
            }

            ViewModel.PrepareTagPanelOpen(file);

            await new TagSearchDialog() { XamlRoot = XamlRoot }.ShowAsync();
        }
    }

    private async void AiMetadataSearchFromContextMenuFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsLicensed)
        {
            ViewModel.ShowingLicenseRequiredAlert = true;
            return;
        }

        // Passes null where the context menu handler for a single file passes that file.
        ViewModel.PrepareTagPanelOpen(null);

        await new TagSearchDialog() { XamlRoot = XamlRoot }.ShowAsync();
    }

    private async void TitleStreamBorder_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is TitleStreamDisplayItem item && ViewModel != null)
        {
            // The mono probe is awaited first so the badge refresh queued next reads its outcome.
            await ViewModel.ProbeVideoTSMonoIfNeededAsync(item.ParentFile, item.Stream);
            // The refresh is queued on the view's dispatcher and does not wait for the stream
            // probe that follows.
            DispatcherQueue.TryEnqueue(item.RefreshMonoBadge);
            // Then a read of the stream for the row's bit rate and level bars.
            await ViewModel.ProbeTitleStreamAsync(item);
        }
    }

    private async void ShowAlbumArtwork()
    {
        var artwork = TagService.AlbumArtwork;
        // Null or zero-length artwork shows the placeholder grid.
        if (artwork == null || artwork.Length == 0)
        {
            ArtworkDisplayGrid.Visibility = Visibility.Collapsed;
            ArtworkPlaceholderGrid.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(artwork.AsBuffer());
            // Writing leaves the stream at its end, so it is rewound before the bitmap reads it.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            ArtworkImage.Source = bitmap;
            ArtworkDisplayGrid.Visibility = Visibility.Visible;
            ArtworkPlaceholderGrid.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Bytes that fail to decode also fall back to the placeholder.
            ArtworkDisplayGrid.Visibility = Visibility.Collapsed;
            ArtworkPlaceholderGrid.Visibility = Visibility.Visible;
        }
    }

    private async void VerifyRipLogButton_Click(object sender, RoutedEventArgs e)
    {
        // The commit button reads "Verify", and only .log and .txt files are offered.
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.List,
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            CommitButtonText = "Verify",
        };
        picker.FileTypeFilter.Add(".log");
        picker.FileTypeFilter.Add(".txt");

        var window = App.Current.MainWindow;
        if (window != null)
        {
            var windowHandle = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, windowHandle);
        }

        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null, and no dialog is shown.
        if (file != null)
        {
            await VerifyRipLogDialog.ShowForFileAsync(file.Path);
        }
    }
}
