using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// Code-behind for the community outcome dialog (success/failure feedback).
/// </summary>
public sealed partial class CommunityOutcomeDialog : Page
{
    /// <summary>
    /// Set by ShowDialogAsync before the dialog opens; stays null when the page is built directly,
    /// so OK does nothing then.
    /// </summary>
    private ContentDialog? _hostDialog;

    /// <summary>
    /// Initializes the outcome dialog with the given title and message.
    /// </summary>
    /// <param name="title">Title text for the dialog.</param>
    /// <param name="message">Message body text for the dialog.</param>
    public CommunityOutcomeDialog(string title, string message)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
    }

    /// <summary>
    /// Opens the outcome dialog on the main window's XamlRoot and awaits its dismissal.
    /// </summary>
    /// <param name="title">Title text for the dialog.</param>
    /// <param name="message">Message body text for the dialog.</param>
    /// <returns>A task that completes when the dialog closes.</returns>
    public static async Task ShowDialogAsync(string title, string message)
    {
        var root = App.Current?.MainWindow?.Content?.XamlRoot;
        // Without a XamlRoot the dialog cannot be shown, so the call completes silently and
        // nothing is displayed.
        if (root == null) return;

        var page = new CommunityOutcomeDialog(title, message);
        var dialog = new ContentDialog
        {
            Content = page,
            XamlRoot = root,
            Resources =
            {
                ["ContentDialogPadding"] = new Thickness(0),
                ["ContentDialogMinWidth"] = 0.0,
            },
        };
        // Must be assigned before ShowAsync, since the OK button can only close the dialog through
        // this reference.
        page._hostDialog = dialog;
        await dialog.ShowAsync();
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
        => _hostDialog?.Hide();
}
