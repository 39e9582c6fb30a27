using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views
{
    /// <summary>
    /// Dialog shown when a software-encoded gapless MP4 is detected.
    /// Informs the user that .dat sidecar files will be used and offers
    /// to back up the MP4s before proceeding.
    ///
    /// Use <see cref="ShowDialogAsync"/> to display; it returns true
    /// if the user chose to back up.
    /// </summary>
    public sealed partial class GaplessBackupDialog : Page
    {
        /// <summary>
        /// Set only by ShowDialogAsync; stays null if the page is created directly, so the button
        /// handlers then do nothing.
        /// </summary>
        private ContentDialog? _parentDialog;

        /// <summary>
        /// True if the user clicked "Back Up & Extract" rather than "Cancel".
        /// </summary>
        public bool BackUpRequested { get; private set; }

        public GaplessBackupDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog and returns true if the user wants to back up.
        /// </summary>
        public static async Task<bool> ShowDialogAsync()
        {
            var dialogContent = new GaplessBackupDialog();
            // XamlRoot must be set before ShowAsync in WinUI 3; if the main window or its content
            // is missing it is null and showing fails.
            var dialog = new ContentDialog
            {
                Content = dialogContent,
                XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(255, 44, 44, 44))
            };
            // Zero padding lets the page's own layout fill the dialog edge to edge.
            dialog.Resources["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0);
            dialogContent._parentDialog = dialog;

            // Completes when Hide is called or the dialog is dismissed otherwise (e.g. Escape),
            // which leaves BackUpRequested false.
            await dialog.ShowAsync();
            return dialogContent.BackUpRequested;
        }

        private void BackUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Hide so the awaiting caller reads true once ShowAsync returns.
            BackUpRequested = true;
            _parentDialog?.Hide();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _parentDialog?.Hide();
        }
    }
}
