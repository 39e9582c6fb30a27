/*
 * Checks a rip log and shows the verdict in a modal dialog. ShowForFileAsync runs
 * RipLogVerifier.Verify off the UI thread and builds this page with the file path. Apply then
 * fills the icon, headline, explanation and fact rows from the verdict before the page is wrapped
 * in a ContentDialog. The page keeps the path and its host dialog in fields, so Reveal can open
 * Explorer and Done can close the dialog. A page built only through the public constructor leaves
 * both fields null, and its buttons then do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LosslessExtract.Core.Services.Optical;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Views
{
    public sealed partial class VerifyRipLogDialog : Page
    {
        /// <summary>
        /// Set by ShowForFileAsync before the dialog is shown; stays null for a page that was never
        /// hosted.
        /// </summary>
        private ContentDialog _parentDialog;
        private string _path;

        public VerifyRipLogDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the parser off the UI thread, then presents what it found.
        /// </summary>
        public static async Task ShowForFileAsync(string path)
        {
            var verdict = await Task.Run(() => RipLogVerifier.Verify(path));

            // The object initializer can set the private field because this static method belongs
            // to the same class.
            var page = new VerifyRipLogDialog { _path = path };
            page.Apply(verdict);

            // A WinUI 3 ContentDialog needs a XamlRoot; here it comes from the main window's
            // content, when both exist.
            var dialog = new ContentDialog
            {
                Content = page,
                XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
                // A solid dark grey background keeps the dialog's text readable
                // regardless of the theme brushes.
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 44, 44, 44)),
            };
            // Removes the dialog's default padding so the page's own layout sets the spacing.
            dialog.Resources["ContentDialogPadding"] = new Thickness(0);

            // Stored before ShowAsync because the dialog stays open until Done hides it, while
            // this method is still awaiting.
            page._parentDialog = dialog;
            await dialog.ShowAsync();
        }

        private void Apply(RipLogVerdict verdict)
        {
            // kind is null when the verdict has no Format; the fallback branches below use that to
            // choose between "not recognised" and "no checksum" wording.
            string kind = verdict.Format?.DisplayName();

            (string glyph, Windows.UI.Color colour) = verdict.Kind switch
            {
                RipLogVerdictKind.Intact => ("\uE930", Windows.UI.Color.FromArgb(255, 48, 209, 88)),
                RipLogVerdictKind.Modified => ("\uE7BA", Windows.UI.Color.FromArgb(255, 255, 159, 10)),
                _ => ("\uE9CE", Windows.UI.Color.FromArgb(255, 152, 152, 157)),
            };

            // Intact is green and Modified orange; every other verdict kind falls to the grey
            // default.
            VerdictIcon.Glyph = glyph;
            VerdictIcon.Foreground = new SolidColorBrush(colour);

            // For example, an Intact verdict whose format's display name is "X" reads "This X log
            // has not been edited".
            HeadlineText.Text = verdict.Kind switch
            {
                RipLogVerdictKind.Intact =>
                    $"This {kind} log has not been edited",
                RipLogVerdictKind.Modified =>
                    $"This {kind} log does not match its checksum",
                _ => kind is null
                    ? "Not a rip log this app recognises"
                    : $"This {kind} log has no checksum",
            };

            ExplanationText.Text = verdict.Kind switch
            {
                RipLogVerdictKind.Intact =>
                    "Every character matches the checksum written when the rip "
                    + "finished. That means nobody has edited the file.",
                RipLogVerdictKind.Modified =>
                    "Something in the file has changed since it was written. That "
                    + "can be an edit, but it can also be as innocent as the file "
                    + "passing through a program that rewrote its line endings.",
                _ => kind is null
                    ? "This file has no checksum line and does not look like a rip "
                      + "log from Lossless Extract, EAC, XLD or whipper."
                    : $"{kind} did not write a checksum into this file, so there is "
                      + "nothing to compare against. That says nothing about the rip "
                      + "itself.",
            };

            // The file name row is always added; the `is string` patterns below skip any fact that
            // is null.
            AddFactRow("File", verdict.Facts.FileName);

            if (verdict.Facts.Program is string program)
                AddFactRow("Program", program);

            if (verdict.Facts.Date is string date)
                AddFactRow("Ripped", date);

            if (verdict.Facts.Drive is string drive)
                AddFactRow("Drive", drive);
        }

        private void AddFactRow(string label, string value)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            // Each fact is its own grid, so a fixed 62-pixel label column keeps the values lined
            // up from row to row.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelBlock = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 153, 153, 153)),
            };

            var valueBlock = new TextBlock
            {
                Text = value,
                FontSize = 12,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
            };

            Grid.SetColumn(labelBlock, 0);
            Grid.SetColumn(valueBlock, 1);
            grid.Children.Add(labelBlock);
            grid.Children.Add(valueBlock);

            FactsPanel.Children.Add(grid);
        }

        /// <summary>
        /// Shows the checked log file selected in Explorer.
        /// </summary>
        private void RevealButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a page that was never opened through ShowForFileAsync.
            if (_path is null) return;

            // The /select, switch opens Explorer with the file highlighted, and the quotes keep
            // paths with spaces whole; Dispose releases the Process handle, and ?. covers a null
            // return from Start.
            System.Diagnostics.Process.Start(
                "explorer.exe", $"/select,\"{_path}\"")?.Dispose();
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the dialog completes the awaited ShowAsync in ShowForFileAsync.
            _parentDialog?.Hide();
        }
    }
}
