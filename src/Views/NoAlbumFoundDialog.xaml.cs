/*
 * Shows a fixed message page inside a modal ContentDialog on the main window, with zero padding
 * and a dark background. The OK button closes that dialog.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace LosslessExtract.Views;

public sealed partial class NoAlbumFoundDialog : Page
{
    private ContentDialog? _parentDialog;

    public NoAlbumFoundDialog()
    {
        InitializeComponent();
    }

    public static async Task ShowDialogAsync()
    {
        var noAlbumFoundDialog = new NoAlbumFoundDialog();

        var dialog = new ContentDialog
        {
            Content = noAlbumFoundDialog,
            XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 44, 44, 44)),
            Resources =
            {
                ["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0)
            }
        };

        // The page needs its host so OKButton_Click can hide it. It is set before ShowAsync is
        // awaited because that await only returns once the dialog closes.
        noAlbumFoundDialog._parentDialog = dialog;

        await dialog.ShowAsync();
    }

    private void OKButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With no host set, because the page was built outside ShowDialogAsync, the click does
        // nothing.
        _parentDialog?.Hide();
    }
}
