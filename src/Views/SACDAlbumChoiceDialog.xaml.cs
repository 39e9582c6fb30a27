/*
 * Lists the albums found on an SACD area as radio rows and reports the user's pick through a
 * callback. ShowDialogAsync builds the page, hosts it in a ContentDialog, ties the dialog's Closed
 * event to a shared cancellation source, and starts IdentifyRunsAsync before awaiting the dialog.
 * The rows of _rowControls are matched to _options by index, so both lists must keep the same
 * order and length. An identification result of true becomes "Mono" and false becomes "Stereo". A
 * null result or a failure leaves a positional name such as "Second set".
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Views;

/// <summary>
/// Picker dialog that lists the albums found on an SACD area and lets the
/// user pick which one to use. Hosted in a ContentDialog.
/// </summary>
public sealed partial class SACDAlbumChoiceDialog : Page
{
    /// <summary>
    /// New instances are created from the caller's options, so labels written during identification
    /// change only these copies.
    /// </summary>
    private readonly List<SACDAlbumOption> _options;
    private readonly Func<SACDAlbumOption, CancellationToken, Task<bool?>> _identify;
    private readonly Action<SACDAlbumOption, string> _onChoose;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Entry i holds the controls for _options[i], so IdentifyRunsAsync can update a row by its
    /// option's index.
    /// </summary>
    private readonly List<(RadioButton radio, TextBlock label, ProgressRing spinner)> _rowControls = [];
    private ContentDialog? _hostDialog;
    /// <summary>
    /// Starts at 0, so the first row is checked when the rows are built.
    /// </summary>
    private int _selectedIndex;

    private SACDAlbumChoiceDialog(
        string fileName,
        string areaLabel,
        IReadOnlyList<SACDAlbumOption> options,
        Func<SACDAlbumOption, CancellationToken, Task<bool?>> identify,
        Action<SACDAlbumOption, string> onChoose)
    {
        InitializeComponent();
        _options = options.Select(o => new SACDAlbumOption
        {
            Tracks = o.Tracks.ToList(),
            Label = o.Label,
            Duration = o.Duration
        }).ToList();
        _identify = identify;
        _onChoose = onChoose;
        SubtitleText.Text = $"{fileName} — {areaLabel}";
        // With no options there is nothing to choose, so Continue starts disabled.
        ContinueButton.IsEnabled = _options.Count > 0;
        BuildRows();
    }

    /// <summary>
    /// Shows the picker for options and reports the one the user chooses,
    /// resolving once the dialog closes.
    /// </summary>
    public static async Task ShowDialogAsync(
        string fileName,
        string areaLabel,
        IReadOnlyList<SACDAlbumOption> options,
        Func<SACDAlbumOption, CancellationToken, Task<bool?>> identify,
        Action<SACDAlbumOption, string> onChoose)
    {
        var window = App.Current?.MainWindow;
        // Without a main window or XamlRoot the method returns without showing anything, and
        // onChoose is never called.
        if (window?.Content?.XamlRoot is not { } xamlRoot)
            return;

        var page = new SACDAlbumChoiceDialog(fileName, areaLabel, options, identify, onChoose);

        // Background and padding are set on the dialog itself, not the hosted Page.
        var dialog = new ContentDialog
        {
            Content = page,
            XamlRoot = xamlRoot,
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 35, 33, 29))
        };
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        page._hostDialog = dialog;
        // Closing the dialog by any button cancels the shared token, which stops IdentifyRunsAsync
        // at its next check.
        dialog.Closed += (_, _) => page._cts.Cancel();
        // Not awaited, so identification runs while the dialog is open. An identification that
        // fails leaves its option unlabelled, as a null result does.
        page.IdentifyRunsAsync();
        await dialog.ShowAsync();
    }

    private void BuildRows()
    {
        // Rows are built once; identification later only updates their
        // labels and spinners.
        for (var i = 0; i < _options.Count; i++)
        {
            var option = _options[i];
            var radio = new RadioButton
            {
                GroupName = "AlbumRun",
                IsChecked = i == _selectedIndex,
                Tag = i,
                Padding = new Thickness(10, 4, 12, 4)
            };
            // Each radio's Tag holds its row index, which this handler copies into _selectedIndex
            // for ContinueButton_Click.
            radio.Checked += (s, _) =>
            {
                if ((s as RadioButton)?.Tag is int index)
                    _selectedIndex = index;
            };

            // Only rows whose option has no label show an active spinner.
            var spinner = new ProgressRing
            {
                Width = 14,
                Height = 14,
                IsActive = option.Label == null,
                Visibility = option.Label == null ? Visibility.Visible : Visibility.Collapsed
            };
            var label = new TextBlock
            {
                Text = option.Label ?? (IsIdentifying ? "Identifying…" : PositionalName(i)),
                FontSize = 13,
                Foreground = new SolidColorBrush(
                    option.Label == null && IsIdentifying ? ColorHelper.FromArgb(255, 153, 153, 153) : Colors.White)
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(spinner);
            content.Children.Add(label);

            var detail = new TextBlock
            {
                Text = $"{option.TrackRange} · {FormatDuration(option.Duration)}",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 153, 153, 153))
            };
            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(content);
            text.Children.Add(detail);

            radio.Content = text;

            _rowControls.Add((radio, label, spinner));
            OptionsHost.Children.Add(radio);
        }
    }

    /// <summary>
    /// True while any option still lacks a label.
    /// </summary>
    private bool IsIdentifying => _options.Any(o => o.Label == null);

    /// <summary>
    /// Identifies each unlabelled option in order, one at a time, then gives
    /// any option still unresolved its positional name.
    /// </summary>
    private async Task IdentifyRunsAsync()
    {
        for (var i = 0; i < _options.Count; i++)
        {
            if (_options[i].Label == null)
            {
                bool? result;
                try
                {
                    // The shared token is passed on, so closing the dialog can cancel the current
                    // identification.
                    result = await _identify(_options[i], _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the loop exits without touching any row, because the dialog
                    // has already closed.
                    return;
                }
                catch (Exception)
                {
                    result = null;
                }
                // The dialog may have closed during the await, so the page stops before updating
                // rows that are no longer shown.
                if (_cts.IsCancellationRequested)
                    return;
                if (result.HasValue)
                {
                    // When the result is null, Label stays null and only the spinner is hidden.
                    _options[i].Label = result.Value ? "Mono" : "Stereo";
                    _rowControls[i].label.Text = _options[i].Label!;
                    _rowControls[i].label.Foreground = new SolidColorBrush(Colors.White);
                }
                _rowControls[i].spinner.IsActive = false;
                _rowControls[i].spinner.Visibility = Visibility.Collapsed;
            }
        }

        // After identification, each row still without a label shows its positional name. Label
        // stays null, so ContinueButton_Click derives the same name.
        for (var i = 0; i < _options.Count; i++)
        {
            if (_options[i].Label == null)
            {
                _rowControls[i].label.Text = PositionalName(i);
                _rowControls[i].label.Foreground = new SolidColorBrush(Colors.White);
            }
        }
    }

    /// <summary>
    /// Position is zero-based: 0 gives "First set", 1 gives "Second set" and 2 gives "Set 3".
    /// </summary>
    private static string PositionalName(int position) => position switch
    {
        0 => "First set",
        1 => "Second set",
        _ => $"Set {position + 1}"
    };

    private static string FormatDuration(double seconds)
    {
        // Negative input is clamped to 0 and fractions are truncated. For example, 245.7 becomes
        // 245 and prints as "4:05".
        var total = (int)Math.Max(0, seconds);
        return $"{total / 60}:{total % 60:D2}";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Hiding the dialog raises its Closed event, which cancels any identification still
        // running.
        _hostDialog?.Hide();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedIndex >= 0 && _selectedIndex < _options.Count)
        {
            var chosen = _options[_selectedIndex];
            // The name passed is the option's identified label or, without one, its positional
            // name, such as "First set" for index 0.
            _onChoose(chosen, chosen.Label ?? PositionalName(_selectedIndex));
        }
        _hostDialog?.Hide();
    }
}
