using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Views;

/// <summary>
/// Code-behind for the compatible players dialog.
/// </summary>
public sealed partial class CompatiblePlayersDialog : Page
{
    /// <summary>
    /// Initializes the compatible players dialog.
    /// </summary>
    public CompatiblePlayersDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the compatible players dialog using Microsoft.UI.Xaml.
    /// </summary>
    public static async Task ShowDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = App.Current.MainWindow?.Content.XamlRoot,
            Content = new CompatiblePlayersDialog(),
            Style = CreateDialogStyle(),
            Resources =
            {
                ["ContentDialogMaxWidth"] = 1200.0,
                ["ContentDialogMaxHeight"] = 900.0,
                ["ContentDialogPadding"] = new Thickness(0),
            }
        };
        await dialog.ShowAsync();
    }

    // Style setting the ContentDialog's own Padding to zero.
    private static Style CreateDialogStyle()
    {
        var style = new Style(typeof(ContentDialog));
        // The Padding property is cleared along with the ContentDialogPadding resource.
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        return style;
    }

    /// <summary>
    /// No dialog reference is stored, so the button finds its host by walking up the visual tree.
    /// </summary>
    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Walk the visual tree to find the hosting ContentDialog and close it.
        DependencyObject current = this;
        // GetParent returns null at the top of the tree, which ends the loop; if no ContentDialog
        // is found, the button does nothing.
        while (current != null && !(current is ContentDialog))
        {
            current = VisualTreeHelper.GetParent(current);
        }
        if (current is ContentDialog dialog)
        {
            dialog.Hide();
        }
    }
}
