using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace LosslessExtract.Views;

public sealed partial class OverwriteDialog : Page
{
    private ContentDialog? _hostDialog;

    /// <summary>
    /// Caller supplies all the text; the left button still means skip and the right means
    /// overwrite.
    /// </summary>
    public OverwriteDialog(string title, string message, string leftButtonText, string rightButtonText)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        LeftButton.Content = leftButtonText;
        RightButton.Content = rightButtonText;
    }

    // Constructor for extraction overwrite dialog
    public OverwriteDialog(string filePath)
    {
        InitializeComponent();
        SetExtractionMessage(filePath);
    }

    /// <summary>
    /// Defaults to Cancel, so closing the dialog any way other than Overwrite All counts as
    /// skipping.
    /// </summary>
    public OverwriteDialogResult Result { get; private set; } = OverwriteDialogResult.Cancel;

    /// <summary>
    /// Call this before showing the dialog. Otherwise the buttons set Result but cannot close it.
    /// </summary>
    public void SetHostDialog(ContentDialog dialog)
    {
        _hostDialog = dialog;
    }

    private void SetExtractionMessage(string filePath)
    {
        TitleText.Text = "File Already Exists";
        LeftButton.Content = "Skip All";
        RightButton.Content = "Overwrite All";

        // Extract just the album name part from the file name
        try
        {
            var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

            // Find where the title starts (marker for album/compilation name end)
            var trackIndex = fileName.IndexOf(" - Track ", StringComparison.OrdinalIgnoreCase);
            var titleIndex = fileName.IndexOf(" - Title ", StringComparison.OrdinalIgnoreCase);

            string albumName;
            // The check is > 0, not >= 0, so a marker at the very start cannot yield an empty
            // name; the whole file name is used instead. " - Track " wins over " - Title ".
            // Example: "Album - Track 03" gives "Album".
            if (trackIndex > 0)
            {
                albumName = fileName.Substring(0, trackIndex);
            }
            else if (titleIndex > 0)
            {
                albumName = fileName.Substring(0, titleIndex);
            }
            else
            {
                albumName = fileName;
            }

            MessageText.Text = $"Files for \"{albumName}\" already exist. Overwrite all files?";
        }
        catch
        {
            // Fallback if parsing fails
            MessageText.Text = "Files already exist. Overwrite all files?";
        }
    }

    private void OverwriteAllButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Result = OverwriteDialogResult.OverwriteAll;
        _hostDialog?.Hide();  // Hide the host dialog
    }

    private void SkipAllButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Skip All maps to Cancel, since the enum has no separate skip value.
        Result = OverwriteDialogResult.Cancel;
        _hostDialog?.Hide();  // Hide the host dialog
    }
}

public enum OverwriteDialogResult
{
    Cancel,
    OverwriteAll,
    // The extraction prompt's per-file answers (MainView.OverwriteDialog.cs).
    Rename,
    Overwrite,
    // The "Overwrite All" answer under the name the extraction prompt reads it by.
    ConfirmAll = OverwriteAll
}
