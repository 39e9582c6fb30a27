using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Threading.Tasks;

namespace LosslessExtract.Views;


/// <summary>
/// Setup guidance page shown inside a dialog.
/// </summary>
public sealed partial class SetupGuideDialog : Page
{
    public SetupGuideDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the setup guide dialog. Completes when the dialog closes.
    /// Enlarges the ContentDialog max dimensions.
    /// </summary>
    public static async Task ShowDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = App.Current.MainWindow?.Content.XamlRoot,
            Content = new SetupGuideDialog(),
        };
        // The dialog's default max size limits are replaced with these values through its
        // resources; the values are boxed as double because a boxed int would not match the
        // expected type.
        dialog.Resources["ContentDialogMaxWidth"] = (double)1200;
        dialog.Resources["ContentDialogMaxHeight"] = (double)900;
        await dialog.ShowAsync();
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Find the parent ContentDialog and close it
        DependencyObject parent = this;
        // The page is hosted inside the dialog's visual tree, so walk up until a ContentDialog is
        // found; a null parent ends the walk.
        while (parent != null && parent is not ContentDialog)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        if (parent is ContentDialog dlg)
        {
            dlg.Hide();
        }
    }
}
