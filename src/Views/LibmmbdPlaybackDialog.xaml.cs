/*
 * Shows a modal notice page inside a ContentDialog on the main window; the page keeps a reference
 * to its host dialog so its OK button can close it, ending ShowDialogAsync.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views
{
    /// <summary>
    /// Dialog shown when libmmbd is detected. Explains that mpv playback
    /// will not be sample-accurate.
    /// </summary>
    public sealed partial class LibmmbdPlaybackDialog : Page
    {
        /// <summary>
        /// Null until ShowDialogAsync sets it, so OK then does nothing.
        /// </summary>
        private ContentDialog? _parentDialog;

        public LibmmbdPlaybackDialog()
        {
            InitializeComponent();
        }

        public static async Task ShowDialogAsync()
        {
            var dialogContent = new LibmmbdPlaybackDialog();
            var dialog = new ContentDialog
            {
                Content = dialogContent,
                XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 44, 44, 44))
            };
            // Zero padding lets the page fill the dialog.
            dialog.Resources["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0);
            dialogContent._parentDialog = dialog;

            // Completes when the dialog closes, such as through OK.
            await dialog.ShowAsync();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            _parentDialog?.Hide();
        }
    }
}
