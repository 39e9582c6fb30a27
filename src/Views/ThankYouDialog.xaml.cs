/*
 * Shows this page as the content of a modal ContentDialog on the main window's XamlRoot. The
 * static method stores the dialog on the page so that the OK click can hide it, then waits until
 * the dialog closes.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

public sealed partial class ThankYouDialog : Page
{
    private ContentDialog? _parentDialog;

    public ThankYouDialog()
    {
        InitializeComponent();
    }

    public static async Task ShowDialogAsync()
    {
        var thankYou = new ThankYouDialog();
        var dialog = new ContentDialog
        {
            Content = thankYou,
            XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 44, 44, 44)),
        };

        // Zero out the ContentDialog's built-in padding.
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);

        // This is set before ShowAsync, because that await only returns once the dialog has
        // closed, and the OK handler needs the reference while it is open.
        thankYou._parentDialog = dialog;
        await dialog.ShowAsync();
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        _parentDialog?.Hide();
    }
}
