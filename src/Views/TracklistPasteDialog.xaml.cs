/*
 * Lets the user paste a tracklist and renames a disc's chapters from it. Each text change reparses
 * the box into _parsed, then rebuilds the preview rows and the status line from it. Apply, copy
 * and cancel all read that same list. Lines pair with chapters by position: extra lines are
 * ignored, and empty or missing lines leave a chapter unchanged. New titles go back only through
 * each chapter's Write delegate. The static method hosts the page in a ContentDialog and keeps a
 * reference to it so the buttons can close it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace LosslessExtract.Views;

/// <summary>A disc's chapters plus the seam to read/write their titles, in disc order.</summary>
public sealed class TracklistTarget
{
    public required MediaFile File { get; init; }
    public required string GroupLabel { get; init; }
    /// <summary>
    /// Index i here pairs with parsed line i, so the order of this list decides which chapter each
    /// pasted line renames.
    /// </summary>
    public required IReadOnlyList<TracklistChapter> Chapters { get; init; }
}

public sealed class TracklistChapter
{
    public required string CurrentTitle { get; init; }
    /// <summary>
    /// Apply calls this only for a parsed line that is non-empty and differs from CurrentTitle.
    /// </summary>
    public required Action<string> Write { get; init; }
}

public sealed partial class TracklistPasteDialog : Page
{
    private readonly TracklistTarget _target;
    private ContentDialog? _hostDialog;
    /// <summary>
    /// It starts empty, so the constructor shows every row as "unchanged" and the status asks for a
    /// paste. Every text change replaces it.
    /// </summary>
    private List<string> _parsed = new();

    // Public and bindable: the preview list's item template reads these by {Binding}.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed class PreviewRow
    {
        public required string Number { get; init; }
        public required string Current { get; init; }
        public required string NewTitle { get; init; }
        public required Brush NewBrush { get; init; }
        public required FontStyle NewStyle { get; init; }
    }

    public TracklistPasteDialog(TracklistTarget target)
    {
        _target = target;
        InitializeComponent();
        SubtitleText.Text = $"{target.File.Name} — {target.Chapters.Count} chapters";
        RenderPreview();
        UpdateStatus();
    }

    public static async Task ShowDialogAsync(TracklistTarget target)
    {
        var window = App.Current?.MainWindow;
        // A ContentDialog cannot be shown without a XamlRoot, so when there is no window content
        // the method returns without showing anything.
        if (window?.Content?.XamlRoot is null) return;

        var dialog = new TracklistPasteDialog(target);
        var host = new ContentDialog
        {
            Content = dialog,
            XamlRoot = window.Content.XamlRoot,
            Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 35, 33, 29)),
        };
        // These resource overrides go in before ShowAsync so that the first layout already uses no
        // padding and the larger maximum size.
        host.Resources["ContentDialogPadding"] = new Thickness(0);
        host.Resources["ContentDialogMaxWidth"] = 780d;
        host.Resources["ContentDialogMaxHeight"] = 720d;

        dialog._hostDialog = host;
        await host.ShowAsync();
    }

    private void PasteBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _parsed = TracklistParser.Parse(PasteBox.Text);
        RenderPreview();
        UpdateStatus();
    }

    private void RenderPreview()
    {
        var grayBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153));
        var whiteBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

        var rows = new ObservableCollection<PreviewRow>();
        for (int i = 0; i < _target.Chapters.Count; i++)
        {
            // Example: with 3 chapters and parsed ["Intro", ""], row 1 shows "Intro" in white,
            // while rows 2 (empty) and 3 (past the end) show gray italic "unchanged".
            bool has = i < _parsed.Count && !string.IsNullOrEmpty(_parsed[i]);
            rows.Add(new PreviewRow
            {
                Number = (i + 1).ToString(),
                Current = _target.Chapters[i].CurrentTitle,
                NewTitle = has ? _parsed[i] : "unchanged",
                NewBrush = has ? whiteBrush : grayBrush,
                NewStyle = has ? FontStyle.Normal : FontStyle.Italic,
            });
        }
        PreviewList.ItemsSource = rows;
    }

    private void UpdateStatus()
    {
        int wanted = _target.Chapters.Count;
        // Example: with 12 chapters and 14 parsed lines, matched is 12 and over is 2, so the
        // status reads "2 extra lines ignored".
        int matched = Math.Min(_parsed.Count, wanted);

        if (_parsed.Count == 0)
        {
            StatusText.Text = "Paste the album's tracklist";
            StatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153));
            ApplyButton.IsEnabled = false;
            return;
        }

        if (_parsed.Count > wanted)
        {
            int over = _parsed.Count - wanted;
            StatusText.Text = $"{over} extra line{(over == 1 ? "" : "s")} ignored — this group has {wanted} chapters";
            StatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35));
        }
        else
        {
            StatusText.Text = $"{matched} of {wanted} chapters will be renamed — pasted text cleaned up";
            StatusText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153));
        }

        // Once anything is parsed, this is false only when the disc has no chapters.
        ApplyButton.IsEnabled = matched > 0;
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        int count = Math.Min(_parsed.Count, _target.Chapters.Count);
        for (int i = 0; i < count; i++)
        {
            string line = _parsed[i];
            if (string.IsNullOrEmpty(line)) continue;
            // Identical titles are skipped so that Write runs only for a real rename.
            if (line == _target.Chapters[i].CurrentTitle) continue;

            _target.Chapters[i].Write(line);
        }

        // This runs after all writes, so the file's displayed chapter names show the new titles
        // before the dialog closes.
        _target.File.RefreshChapterDisplayNames();
        _hostDialog?.Hide();
    }

    private void CopyTracklistButton_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string>(_target.Chapters.Count);
        for (int i = 0; i < _target.Chapters.Count; i++)
        {
            // The copied list uses the parsed title where there is one, otherwise the current
            // title, formatted as "N. Title" lines joined by CRLF.
            string title = i < _parsed.Count && !string.IsNullOrEmpty(_parsed[i])
                ? _parsed[i]
                : _target.Chapters[i].CurrentTitle;
            lines.Add($"{i + 1}. {title}");
        }
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(string.Join("\r\n", lines));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes the dialog without calling any Write delegate.
        _hostDialog?.Hide();
    }
}
