using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LosslessExtract.ViewModels;

namespace LosslessExtract.Views;

/// <summary>
/// Code-behind for the community replace dialog.
/// </summary>
public sealed partial class CommunityReplaceDialog : Page
{
    private ContentDialog? _hostDialog;
    /// <summary>
    /// Defaults to Cancel so closing the dialog without pressing a button, such as with Escape,
    /// reads as Cancel.
    /// </summary>
    private MainViewModel.CommunityReplaceChoice _choice = MainViewModel.CommunityReplaceChoice.Cancel;

    /// <summary>
    /// Initializes the replace dialog with the count of existing tracks.
    /// </summary>
    /// <param name="existingTitles">Number of existing track titles on the disc.</param>
    public CommunityReplaceDialog(int existingTitles)
    {
        InitializeComponent();
        // Picks singular or plural, e.g. 1 gives "1 track title" and 3 gives "3 track titles".
        TitleText.Text = $"This disc already has {existingTitles} track title{(existingTitles == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Shows the community replace dialog using Microsoft.UI.Xaml.
    /// </summary>
    /// <param name="existingTitles">Number of existing track titles on the disc.</param>
    /// <returns>The user's choice.</returns>
    public static async Task<MainViewModel.CommunityReplaceChoice> ShowDialogAsync(int existingTitles)
    {
        // Get the current window's content XamlRoot
        var mainWindow = App.Current?.MainWindow;
        var root = mainWindow?.Content?.XamlRoot;
        // With no XamlRoot nothing can be shown, so the result is Cancel and the existing titles
        // are left in place.
        if (root == null) return MainViewModel.CommunityReplaceChoice.Cancel;

        var page = new CommunityReplaceDialog(existingTitles);
        var dialog = new ContentDialog
        {
            Content = page,
            XamlRoot = root,
            Resources =
            {
                ["ContentDialogPadding"] = new Thickness(0),
            }
        };
        page._hostDialog = dialog;
        // ShowAsync returns only after Hide or another dismissal, so _choice already holds the
        // button's value when it is read below.
        await dialog.ShowAsync();
        return page._choice;
    }

    private void ReplaceButton_Click(object sender, RoutedEventArgs e)
    {
        // The choice is stored before Hide so that it is set by the time ShowAsync returns.
        _choice = MainViewModel.CommunityReplaceChoice.Replace;
        _hostDialog?.Hide();
    }

    private void ReplaceAlwaysButton_Click(object sender, RoutedEventArgs e)
    {
        _choice = MainViewModel.CommunityReplaceChoice.ReplaceAndStopAsking;
        _hostDialog?.Hide();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _choice = MainViewModel.CommunityReplaceChoice.Cancel;
        _hostDialog?.Hide();
    }
}
