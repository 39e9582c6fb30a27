/*
 * Tells the user this build came out after their update plan expired, naming the expiry date when
 * LicenseService has one. It offers to renew, continue or quit. ShowDialogAsync hosts the page in
 * a dark padding-free ContentDialog and stores that host so every button can hide it.
 */
using LosslessExtract.Services;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using Windows.System;

namespace LosslessExtract.Views;

public sealed partial class RenewalRequiredDialog : Page
{
    private ContentDialog? _hostDialog;

    public RenewalRequiredDialog()
    {
        InitializeComponent();

        // Formatted with the current culture as a full month name, the day without a leading zero,
        // and a four-digit year.
        var updateExpiry = LicenseService.Instance.UpdatesExpiryDate != null
            ? LicenseService.Instance.UpdatesExpiryDate.Value.ToString("MMMM d, yyyy")
            : null;

        string content = updateExpiry != null
            ? $"This version of Lossless Extract was released after your update plan expired on {updateExpiry}."
            : $"This version of Lossless Extract was released after your update plan expired.";

        content += "\nRenew your update plan to use it, or reinstall your last eligible version. Your license itself is still valid.";
        MessageText.Text = content;
    }

    public static async Task ShowDialogAsync()
    {
        var window = App.Current?.MainWindow;
        // Returns without showing anything when there is no window content to anchor the dialog
        // to.
        if (window?.Content?.XamlRoot == null) return;

        var dialog = new RenewalRequiredDialog();
        var contentDialog = new ContentDialog
        {
            Content = dialog,
            XamlRoot = window.Content.XamlRoot,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 35, 33, 29)),
            Resources =
            {
                ["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0)
            }
        };

        dialog._hostDialog = contentDialog;
        await contentDialog.ShowAsync();
    }

    private async void RenewButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var uri = LicenseService.Instance.RenewalUri;
        if (uri != null)
            await Launcher.LaunchUriAsync(uri);
        // The dialog is hidden after the launch attempt, even when RenewalUri is null and nothing
        // was opened.
        _hostDialog?.Hide();
    }

    private void ContinueButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _hostDialog?.Hide();
    }

    private void QuitButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _hostDialog?.Hide();
        // The dialog is hidden first, then the whole app exits.
        App.Current?.Exit();
    }
}
