/*
 * Builds the visual trees for three kinds of list row in code rather than XAML: a title row, a
 * chapter row and a title-stream row. The chapter and stream builders attach bindings to the row's
 * data context, so each element shows its item once it is assigned. The title builder only creates
 * the element tree and sets no bindings or properties. LookupConverter resolves a converter by key
 * from this view's resources first and then from the application's resources.
 */
using LosslessExtract.Services;
using LosslessExtract.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.Foundation;
using Windows.System;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Views
{
    public sealed partial class MainView : UserControl, IVideoFrameSink
    {
        // Row layout for a TitleDisplayItem.
        private FrameworkElement CreateTitleItem()
        {
            // The outer panel stacks the header, the bordered info line and two repeaters
            // vertically in the order they are added.
            var panel = new StackPanel();

            // The header lays out eight controls left to right: a button, checkbox, button, combo
            // box, two text blocks, a border and a final button.
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new Button());
            header.Children.Add(new CheckBox());
            header.Children.Add(new Button());
            header.Children.Add(new ComboBox());
            header.Children.Add(new TextBlock());
            header.Children.Add(new TextBlock());
            header.Children.Add(new Border());
            header.Children.Add(new Button());
            panel.Children.Add(header);

            // The three empty Runs let one TextBlock carry several inline text segments.
            var infoText = new TextBlock();
            infoText.Inlines.Add(new Run());
            infoText.Inlines.Add(new Run());
            infoText.Inlines.Add(new Run());
            var infoPanel = new StackPanel { Orientation = Orientation.Horizontal };
            infoPanel.Children.Add(infoText);
            infoPanel.Children.Add(new FontIcon());
            // The text and icon sit side by side, and the Border wraps that pair as a single
            // stacked child.
            panel.Children.Add(new Border { Child = infoPanel });

            // Both repeaters are added last with no ItemsSource or template set here.
            panel.Children.Add(new ItemsRepeater());
            panel.Children.Add(new ItemsRepeater());

            return panel;
        }

        // Row layout for a ChapterDisplayItem.
        private FrameworkElement CreateChapterItem()
        {
            var grid = new Grid();
            // The checkbox and duration columns size to their content, and the star column gives
            // the name all remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var selectedBox = new CheckBox();
            // TwoWay means ticking the box writes IsSelected back to the chapter item.
            selectedBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding { Path = new PropertyPath("IsSelected"), Mode = BindingMode.TwoWay });
            Grid.SetColumn(selectedBox, 0);
            grid.Children.Add(selectedBox);

            var nameText = new TextBlock();
            nameText.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("DisplayName"), Mode = BindingMode.OneWay });
            // Tag holds EditInfo, read once when the data context is first applied, so later
            // changes to it do not reach Tag.
            nameText.SetBinding(FrameworkElement.TagProperty, new Binding { Path = new PropertyPath("EditInfo"), Mode = BindingMode.OneTime });
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            var durationText = new TextBlock();
            durationText.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("FormattedDuration"), Mode = BindingMode.OneTime });
            Grid.SetColumn(durationText, 2);
            grid.Children.Add(durationText);

            return grid;
        }

        // Row layout for a TitleStreamDisplayItem.
        private FrameworkElement CreateTitleStreamItem()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Of the five columns only column 3, the info text, stretches, and the others size to
            // content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var selectedBox = new CheckBox();
            selectedBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding { Path = new PropertyPath("IsSelected"), Mode = BindingMode.TwoWay });
            Grid.SetColumn(selectedBox, 0);
            grid.Children.Add(selectedBox);

            var labelText = new TextBlock();
            labelText.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("DisplayLabel"), Mode = BindingMode.OneTime });
            Grid.SetColumn(labelText, 1);
            grid.Children.Add(labelText);

            var formatBox = new ComboBox();
            formatBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding { Path = new PropertyPath("AvailableFormatNames"), Mode = BindingMode.OneWay });
            // SelectedIndex is OneWay, so a user's pick is not written back through this binding.
            formatBox.SetBinding(Selector.SelectedIndexProperty, new Binding { Path = new PropertyPath("SelectedFormatIndex"), Mode = BindingMode.OneWay });
            // A binding with no Path targets the data context itself, so Tag holds the stream item
            // for handlers to read.
            formatBox.SetBinding(FrameworkElement.TagProperty, new Binding { Mode = BindingMode.OneTime });
            Grid.SetColumn(formatBox, 2);
            grid.Children.Add(formatBox);

            var infoText = new TextBlock();
            infoText.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath("DisplayInfo"), Mode = BindingMode.OneTime });
            Grid.SetColumn(infoText, 3);
            grid.Children.Add(infoText);

            var monoBadge = new Border();
            // ShowsMonoBadge is turned into Visible or Collapsed through the looked-up converter,
            // and the OneWay mode keeps the badge in step with later changes.
            monoBadge.SetBinding(UIElement.VisibilityProperty, new Binding
            {
                Path = new PropertyPath("ShowsMonoBadge"),
                Mode = BindingMode.OneWay,
                Converter = LookupConverter("BoolToVisibilityConverter")
            });
            monoBadge.SetBinding(FrameworkElement.TagProperty, new Binding { Mode = BindingMode.OneTime });
            Grid.SetColumn(monoBadge, 4);
            grid.Children.Add(monoBadge);

            return grid;
        }

        /// <summary>
        /// A key found in this view's resources wins over an application-level entry with the same
        /// key.
        /// </summary>
        private IValueConverter LookupConverter(string key)
        {
            // A resource under the key that is not an IValueConverter makes the cast throw.
            return (IValueConverter)(Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]);
        }
    }
}
