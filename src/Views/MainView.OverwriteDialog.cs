/*
 * Asks the user how to resolve a clash between an output path and an existing file, using a modal
 * dialog hosted in this control. The dialog shows the file name and its folder, and offers Rename
 * (the default button), Overwrite or Cancel, plus a checkbox to remember the choice. The button
 * pressed becomes an OverwriteDialogResult; a remembered OverwriteMode is returned only when the
 * box was ticked.
 */
using CommunityToolkit.Mvvm.Messaging;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;

namespace LosslessExtract.Views;

/// <summary>
/// The main UI for the application.
/// </summary>
public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>
    /// Shows the overwrite confirmation modal and returns both the choice
    /// and whether the user requested to always apply that choice.
    /// </summary>
    async Task<(OverwriteDialogResult Result, OverwriteMode? AlwaysMode)> ShowOverwriteDialogAsync(string filePath)
    {
        var fileName = System.IO.Path.GetFileName(filePath);
        // GetDirectoryName returns null for a root path, so the empty fallback keeps the folder
        // line's text non-null.
        var folder = System.IO.Path.GetDirectoryName(filePath) ?? "";

        // Stays null unless the checkbox is ticked and Rename or Overwrite is pressed.
        OverwriteMode? alwaysMode = null;
        var alwaysCheckBox = new CheckBox
        {
            Content = "Always apply to current and all future conflicts",
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
        };

        // XamlRoot ties the dialog to this control's window; WinUI 3 needs it to show a
        // ContentDialog.
        var dialog = new ContentDialog
        {
            Title = Core.Resources.Strings.Dialog_FileConflict_Title,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"{Core.Resources.Strings.Dialog_FileConflict_Content}\n\n\"{fileName}\"",
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = folder,
                        FontSize = 12,
                        Opacity = 0.7,
                        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                    },
                    alwaysCheckBox
                }
            },
            PrimaryButtonText = Core.Resources.Strings.Dialog_FileConflict_Rename,
            SecondaryButtonText = Core.Resources.Strings.Dialog_FileConflict_Overwrite,
            CloseButtonText = Core.Resources.Strings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        // Completes when the dialog closes; the Close button or Escape yields
        // ContentDialogResult.None.
        var result = await dialog.ShowAsync();

        if (alwaysCheckBox.IsChecked == true)
        {
            // A ticked box followed by Cancel maps to null, so cancelling is never remembered.
            alwaysMode = result switch
            {
                ContentDialogResult.Primary   => OverwriteMode.Rename,
                ContentDialogResult.Secondary => OverwriteMode.Overwrite,
                _                             => null
            };
        }

        // Example: ticked box plus Overwrite gives (Overwrite, OverwriteMode.Overwrite); unticked
        // Rename gives (Rename, null).
        return result switch
        {
            ContentDialogResult.Primary   => (OverwriteDialogResult.Rename,    alwaysMode),
            ContentDialogResult.Secondary => (OverwriteDialogResult.Overwrite, alwaysMode),
            _                             => (OverwriteDialogResult.Cancel,    null)
        };
    }
}
