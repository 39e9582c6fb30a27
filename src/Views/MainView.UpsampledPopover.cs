/*
 * Builds the WinUI popover that explains an upsampling finding for an audio stream, and handles
 * two row-level events in the file list. BuildUpsampledPopover always stacks a header, a lede and
 * detail rows. It adds a likely-cause section, a spectrogram card with frequency markings, a
 * bandwidth strip and a footnote only when the finding or settings supply what each needs.
 * UpsampledSpectrogramBitmap turns the finding's byte grid into a colored BGRA WriteableBitmap, or
 * returns null when the grid is missing or mis-sized. The two handlers keep a MediaFile
 * consistent: a chapter click selects its stream, and a format choice applies to the file and to
 * every stream.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using System;
using System.IO;
using System.Linq;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Services.Shared;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>
    ///     Builds the popover body for an upsampling finding: headline, explanation, optional likely cause,
    ///     spectrogram thumbnail, bandwidth strip and detail rows.
    /// </summary>
    private static FrameworkElement BuildUpsampledPopover(
        UpsampledDetector.Finding finding, AudioStream stream, bool fromCommunity = false)
    {
        // The outer panel is 352 wide to match the spectrogram card, while the text sections below
        // are 312 wide and centered, leaving 20 px on each side.
        var panel = new StackPanel { Width = 352, Spacing = 10, Padding = new Thickness(0, PlateBarBottomGap, 0, PlateBarBottomGap) };

        // Badge + headline.
        var header = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Width = 312,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The red-tinted UPSAMPLED badge sits to the left of the headline in the horizontal header
        // row.
        header.Children.Add(new Border
        {
            Background = UpsampledRedTintBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "UPSAMPLED", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = UpsampledRedBrush
            }
        });
        // Split the codec line so only the codec reads blue.
        var codecLine = UpsampledPopoverText.FormatLine(stream);
        // The display codec name is compared against the tail of the formatted line to decide
        // whether it can be split off.
        var codec = stream.DisplayCodecName;
        // If the line ends with the codec name, that suffix is cut off so it can be drawn as a
        // separate blue run. For example, "… FLAC" with codec "FLAC" becomes "… " plus "FLAC".
        // Otherwise the whole line stays in the first run.
        var headline = codecLine.EndsWith(codec, StringComparison.Ordinal)
            ? codecLine[..^codec.Length]
            : codecLine;
        var headlineText = new TextBlock
        {
            FontSize = 11,
            FontFamily = UpsampledMonoFont,
            VerticalAlignment = VerticalAlignment.Center
        };
        headlineText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = headline, Foreground = UpsampledSecondaryBrush });
        // The second run is empty when no split happened, so the codec is never drawn twice.
        headlineText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = headline == codecLine ? "" : codec,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x0A, 0x84, 0xFF))
        });
        header.Children.Add(headlineText);
        panel.Children.Add(header);

        // The one-sentence truth.
        panel.Children.Add(new TextBlock
        {
            Text = UpsampledPopoverText.Lede(finding, stream),
            FontSize = 12.5,
            Width = 312,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UpsampledPrimaryBrush,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Optional inference.
        var cause = UpsampledPopoverText.LikelyCause(finding, stream);
        // LikelyCause yields null when there is no inference, and the whole labelled section is
        // then left out.
        if (cause != null)
        {
            var inferPanel = new StackPanel { Width = 312, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
            inferPanel.Children.Add(new TextBlock
            {
                Text = "LIKELY CAUSE", FontSize = 9, FontFamily = UpsampledMonoFont,
                FontWeight = FontWeights.SemiBold, CharacterSpacing = 100, Foreground = UpsampledSecondaryBrush
            });
            inferPanel.Children.Add(new TextBlock
            {
                Text = cause, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = UpsampledSecondaryBrush
            });
            panel.Children.Add(inferPanel);
        }

        // Spectrogram thumbnail, when the bitmap could be built.
        var thumb = UpsampledSpectrogramBitmap(finding);
        // The bitmap is null when the grid is missing or its length is not columns × rows, and the
        // card is skipped entirely.
        if (thumb != null)
        {
            var card = new Grid
            {
                Width = 352,
                Height = 128,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x08, 0x09, 0x1A))
            };

            // Stretch.Fill scales the bitmap's columns × rows to the 352 × 128 card regardless of
            // its aspect ratio.
            var spectrogram = new Image
            {
                Source = thumb,
                Width = 352,
                Height = 128,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill
            };
            card.Children.Add(spectrogram);

            // Markings for the top frequency and the signal stop.
            var markings = new Canvas { Width = 352, Height = 128 };
            // The rail is the frequency at the card's top edge: the spectrogram's own top when
            // positive, otherwise the Nyquist frequency.
            var rail = finding.SpectrogramTopKHz > 0 ? finding.SpectrogramTopKHz : finding.NyquistKHz;
            // The dashed stop line prefers where the content stops and falls back to where the
            // audio ends; with neither, no line or stop label is drawn.
            double? stop = finding.ContentStopsKHz ?? finding.AudioEndsKHz;
            if (stop is double stopKHz && rail > 0)
            {
                // Y grows downward, so 0 kHz maps to 128 and the rail maps to 0. For example, a
                // stop of 16 kHz with a 24 kHz rail gives 128 × (1 − 0.667) ≈ 42.7. The clamp pins
                // a stop above the rail to the top edge.
                var stopY = 128 * Math.Max(0, Math.Min(1, 1 - stopKHz / rail));
                var line = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = 0,
                    Y1 = stopY,
                    X2 = 352,
                    Y2 = stopY,
                    StrokeThickness = 1,
                    Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(0xF2, 0xFF, 0x78, 0x6E)),
                    StrokeDashArray = new DoubleCollection { 3, 3 }
                };
                markings.Children.Add(line);
                // Invariant culture keeps a dot as the decimal separator whatever the user's
                // locale.
                var label = string.Format(CultureInfo.InvariantCulture, "{0:F1} kHz", stopKHz);
                // A black copy offset by one pixel behind the label stands in for the text outline
                // WinUI 3 lacks, so the label reads over any background.
                var stopOutline = new TextBlock
                {
                    Text = label, FontSize = 9, FontFamily = UpsampledMonoFont, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x00, 0x00, 0x00))
                };
                Canvas.SetLeft(stopOutline, 7);
                // The outline copy sits one pixel right of and below the colored label, so the
                // label sits just above the dashed line.
                Canvas.SetTop(stopOutline, stopY - 13);
                markings.Children.Add(stopOutline);
                var stopLabel = new TextBlock
                {
                    Text = label, FontSize = 9, FontFamily = UpsampledMonoFont, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x90, 0x86))
                };
                Canvas.SetLeft(stopLabel, 6);
                // The colored label is placed at (6, y − 14), on top of the black copy added just
                // before it.
                Canvas.SetTop(stopLabel, stopY - 14);
                markings.Children.Add(stopLabel);
            }

            var hairline = new SolidColorBrush(Windows.UI.Color.FromArgb(0xB8, 0xFF, 0xFF, 0xFF));
            // The top-right label shows the rail in whole kHz, e.g. 22.05 becomes "22k".
            var nyquistLabel = new TextBlock
            {
                Text = string.Format(CultureInfo.InvariantCulture, "{0:F0}k", rail), FontSize = 9, FontFamily = UpsampledMonoFont, Foreground = hairline
            };
            // Measure is called before layout so that DesiredSize already holds the text width,
            // which is needed to right-align the label 4 px from the card edge.
            nyquistLabel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(nyquistLabel, 352 - nyquistLabel.DesiredSize.Width - 4);
            Canvas.SetTop(nyquistLabel, 2);
            markings.Children.Add(nyquistLabel);

            var baseLabel = new TextBlock
            {
                Text = "0", FontSize = 9, FontFamily = UpsampledMonoFont, Foreground = hairline
            };
            baseLabel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(baseLabel, 352 - baseLabel.DesiredSize.Width - 4);
            // The "0" label uses its measured height to sit 2 px above the bottom-right corner,
            // marking the bottom of the frequency axis.
            Canvas.SetTop(baseLabel, 128 - baseLabel.DesiredSize.Height - 2);
            markings.Children.Add(baseLabel);

            card.Children.Add(markings);
            panel.Children.Add(card);
        }

        // Bandwidth strip: the share of the available bandwidth the content actually uses. Shown when
        // both the used fraction and the signal stop exist.
        if (finding.BandwidthUsedFraction is double band
            && finding.ContentStopsKHz is double stopForContent)
        {
            // This section appears only when both values are present; a finding with only one of
            // them shows no strip.
            var stripAndColumns = new StackPanel { Width = 312, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };

            // Header: "BANDWIDTH USED" + percentage on one row.
            var bandHeader = new Grid();
            bandHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bandHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var headerLabel = new TextBlock
            {
                Text = "BANDWIDTH USED",
                FontSize = 9,
                FontFamily = UpsampledMonoFont,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 100,
                Foreground = UpsampledSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            bandHeader.Children.Add(headerLabel);

            // The fraction is scaled to a percentage and rounded to a whole number, e.g. 0.667
            // becomes "67%".
            var headerNumber = new TextBlock
            {
                Text = string.Format(CultureInfo.InvariantCulture, "{0:F0}%", band * 100),
                FontSize = 13,
                FontFamily = UpsampledMonoFont,
                Foreground = UpsampledRedBrush,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(headerNumber, 1);
            bandHeader.Children.Add(headerNumber);
            stripAndColumns.Children.Add(bandHeader);

            // The strip itself: used portion solid red, unused portion faint gray.
            var strip = new Grid { Height = 9, CornerRadius = new CornerRadius(5) };
            // The strip's own faint background represents the unused share; the red border laid
            // over it covers the used part.
            strip.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x2E, 0x9E, 0x9E, 0x9E));

            // Width is the fraction of the 312 px strip, with a minimum of 3 so a tiny share stays
            // visible. For example, 0.5 gives 156 px and 0.005 gives 3 px.
            var usedPortion = new Border
            {
                Width = Math.Max(3, 312 * band),
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(5),
                Background = UpsampledRedBrush
            };
            strip.Children.Add(usedPortion);
            stripAndColumns.Children.Add(strip);

            // Secondary line: "content X kHz ... possible Y kHz"
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            columns.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.InvariantCulture, "content {0:F1} kHz", stopForContent), FontSize = 9.5, FontFamily = UpsampledMonoFont,
                Foreground = UpsampledSecondaryBrush
            });
            // The left column is Star and the right is Auto, so the "possible" text hugs the right
            // edge opposite the content figure.
            var rightText = new TextBlock
            {
                Text = string.Format(CultureInfo.InvariantCulture, "possible {0:F1} kHz", finding.NyquistKHz), FontSize = 9.5, FontFamily = UpsampledMonoFont,
                Foreground = UpsampledSecondaryBrush
            };
            Grid.SetColumn(rightText, 1);
            columns.Children.Add(rightText);
            stripAndColumns.Children.Add(columns);

            panel.Children.Add(stripAndColumns);
        }

        // Detail rows.
        var details = new StackPanel { Width = 312, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };

        // Add detail row: label on the left and monospaced value on the right.
        void AddDetail(string label, string value)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The label goes in the Star column and the value in the Auto column, so values line
            // up on the right across every row.
            row.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = UpsampledSecondaryBrush });
            var rightText = new TextBlock
            {
                Text = value, FontSize = 11.5, FontFamily = UpsampledMonoFont, Foreground = UpsampledPrimaryBrush
            };
            Grid.SetColumn(rightText, 1);
            row.Children.Add(rightText);
            details.Children.Add(row);
        }

        // When only some measured tracks are affected, the row goes first as the headline detail.
        // When all are affected it is added later, so it appears exactly once whenever any track
        // was measured.
        var trackLine = finding.TracksMeasured > 0 && finding.TracksAffected < finding.TracksMeasured;
        if (trackLine)
            AddDetail("Tracks affected", FormatInvariant("{0} of {1}", finding.TracksAffected, finding.TracksMeasured));

        // "Declared" — always shown; the stream's nominal rate.
        AddDetail("Declared", UpsampledPopoverText.DeclaredLine(stream));

        if (finding.ContentStopsKHz is double signalStops)
            AddDetail("Signal stops", FormatInvariant("{0:F1} kHz", signalStops));
        // This row appears only when the audio ends more than 0.5 kHz above the content stop. For
        // example, a stop of 16.0 with an end of 17.2 shows it, while an end of 16.3 does not.
        if (finding.AudioEndsKHz is double audioEnds && finding.ContentStopsKHz is double contentStop
            && audioEnds > contentStop + 0.5)
            AddDetail("Nothing at all above", FormatInvariant("{0:F1} kHz", audioEnds));
        // Math.Abs with a literal minus sign shows the floor as negative whichever sign it is
        // stored with, e.g. −96.4 becomes "−96 dBFS".
        if (finding.CapturedFloorDB is double floor)
            AddDetail("Quiet-passage floor", FormatInvariant("−{0:F0} dBFS", Math.Abs(floor)));
        if (finding.ChannelsMeasured > 0)
            AddDetail("Channels measured", FormatInvariant("{0} of {1} the same", finding.ChannelsAgreeing, finding.ChannelsMeasured));
        if (!trackLine && finding.TracksMeasured > 0)
            AddDetail("Tracks affected", FormatInvariant("{0} of {1}", finding.TracksAffected, finding.TracksMeasured));

        // BitDepth is a string, so a non-numeric or zero declared depth skips the row.
        if (finding.BitGridFraction is double bits
            && int.TryParse(stream.BitDepth, out var declaredBits) && declaredBits > 0)
        {
            // A fraction above 0.5 reports 16 bits used, otherwise the declared depth. For
            // example, 0.9 with a declared 24 gives "16 of 24 used".
            int usedBits = bits > 0.5 ? 16 : declaredBits;
            AddDetail("Bit depth", FormatInvariant("{0} of {1} used", usedBits, declaredBits));
        }

        panel.Children.Add(details);

        string? footnote = null;
        // Community-sourced findings get the replacement note; otherwise a note appears only when
        // the database setting is on.
        if (fromCommunity)
            footnote = "Reported from the Verify Hi-Res database. This machine's own probe replaces it when it finishes.";
        else if (SettingsManager.Instance.UseVerifyHiResDatabase)
            footnote = "Shared anonymously with the Verify Hi-Res database, so the next person gets warned.";
        if (footnote != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = footnote,
                FontSize = 10,
                Width = 312,
                TextWrapping = TextWrapping.Wrap,
                Foreground = UpsampledSecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        return panel;
    }

    /// <summary>Decode the detector's grayscale analysis grid into a colored spectrogram bitmap.</summary>
    private static WriteableBitmap? UpsampledSpectrogramBitmap(UpsampledDetector.Finding finding)
    {
        // The grid must be present and its length must match columns × rows exactly, or no bitmap
        // is built.
        var pixels = finding.Spectrogram;
        if (pixels == null || finding.SpectrogramColumns <= 0 || finding.SpectrogramRows <= 0
            || pixels.Length != finding.SpectrogramColumns * finding.SpectrogramRows)
        {
            return null;
        }

        int columns = finding.SpectrogramColumns;
        int rows = finding.SpectrogramRows;

        // Gradient stops from dark navy to pale yellow, as 8-bit channel values.
        (double Frac, double R, double G, double B)[] gradient =
        [
            (0.00, 8, 10, 26), (0.09, 13, 30, 79), (0.17, 16, 39, 103), (0.26, 16, 80, 126),
            (0.39, 19, 120, 134), (0.48, 30, 147, 120), (0.57, 47, 171, 107), (0.65, 102, 184, 92),
            (0.74, 157, 197, 78), (0.83, 200, 210, 89), (0.91, 226, 225, 136), (1.00, 250, 240, 180),
        ];
        // Four bytes per pixel in B, G, R, A order, the layout that is written straight into the
        // bitmap's pixel buffer.
        var bgra = new byte[columns * rows * 4];
        for (int i = 0; i < columns * rows; i++)
        {
            // Each byte from 0 to 255 maps to a position from 0 to 1 along the gradient.
            double fraction = pixels[i] / 255.0;
            // Each pixel blends only between the two stops around its level.
            int hi = gradient.Length - 1;
            // The search walks down from the top stop until the stop below hi is at or under the
            // level, keeping hi ≥ 1 so lo ≥ 0. For example, 0.5 stops at hi 6 and lo 5 (0.48 to
            // 0.57), giving local ≈ 0.22.
            while (hi > 1 && gradient[hi - 1].Frac > fraction)
                hi--;
            int lo = hi - 1;
            double span = gradient[hi].Frac - gradient[lo].Frac;
            double local = span > 0 ? (fraction - gradient[lo].Frac) / span : 0;
            // Mix interpolates linearly between the two stops' channel values and clamps the
            // result to a byte.
            byte Mix(double a, double b) => (byte)Math.Max(0, Math.Min(255, a + ((b - a) * local)));
            bgra[i * 4] = Mix(gradient[lo].B, gradient[hi].B);
            bgra[(i * 4) + 1] = Mix(gradient[lo].G, gradient[hi].G);
            bgra[(i * 4) + 2] = Mix(gradient[lo].R, gradient[hi].R);
            // Alpha is always 255, so the spectrogram is fully opaque.
            bgra[(i * 4) + 3] = 255;
        }

        var bitmap = new WriteableBitmap(columns, rows);
        // The pixel buffer is exposed as a stream so the whole BGRA array is copied in with one
        // write; the using block disposes the stream afterwards.
        using (var s = bitmap.PixelBuffer.AsStream())
            s.Write(bgra, 0, bgra.Length);
        return bitmap;
    }

    /// <summary>
    /// Returns early when the sender is not a CheckBox tagged with a chapter item, or when the file
    /// has no selected chapters, as after unchecking the last one.
    /// </summary>
    private void MKVChapterCheckBox_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // While any chapter of the file is selected, the clicked chapter's stream is selected too.
        if (sender is not CheckBox { Tag: MKVChapterDisplayItem chapterItem }
            || chapterItem.ParentFile.SelectedMkvChapters.Count == 0)
            return;

        // The stream is matched by Index; if none matches, nothing changes.
        var stream = chapterItem.ParentFile.AvailableStreams
            .FirstOrDefault(s => s.Index == chapterItem.StreamIndex);
        if (stream is { IsSelected: false })
        {
            stream.IsSelected = true;
            // The file's selected-stream indices are refreshed only when a stream was actually
            // switched on.
            UpdateSelectedStreamIndices(chapterItem.ParentFile);
        }
    }

    private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The format dropdown sets the file-wide default and every stream's format at once.
        if (sender is not ComboBox cb || cb.SelectedItem is not string value)
            return;

        // Walk up from the combo to the nearest element whose DataContext is the row's MediaFile.
        for (DependencyObject current = cb.Parent; current != null;
             current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
        {
            // Ancestors that are not FrameworkElements, or that carry a different DataContext, are
            // skipped. The loop stops at the first MediaFile, and does nothing if none is found.
            if (current is not FrameworkElement fe || fe.DataContext is not MediaFile mediaFile)
                continue;

            // The combo's string item is converted into an OutputFormat before being applied.
            var format = ParseFormatName(value);
            mediaFile.SelectedOutputFormat = format;
            // Copy and reassign (not mutate in place) so StreamFormats' change notification fires
            // even if the dictionary's reference stays the same.
            var perStream = new Dictionary<int, OutputFormat>(mediaFile.StreamFormats);
            // Every available stream's entry is overwritten, while entries for other indices
            // copied from the old dictionary are kept.
            foreach (var stream in mediaFile.AvailableStreams)
                perStream[stream.Index] = format;
            mediaFile.StreamFormats = perStream;
            break;
        }
    }
}
