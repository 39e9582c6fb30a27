using LosslessExtract.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace LosslessExtract.Views;

/// <summary>
/// Jump-list popup wiring. The popup is shown on hover over a file card.
/// </summary>
public sealed partial class MainView
{
    /// <summary>
    /// Hover handler - shows the hover jump-list popup if the hovered file
    /// has more than one title to jump between.
    /// </summary>
    private void CompactList_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Only cards bound to a MediaFile with two or more titles open the popup.
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not MediaFile hoveredMediaFile) return;
        if (hoveredMediaFile.Titles == null) return;
        if (hoveredMediaFile.Titles.Count <= 1) return;

        FileSourcePopup.HoveredMediaFile = hoveredMediaFile;
        // The popup height leaves 150 pixels of the viewport free and never goes below zero.
        FileSourcePopup.MaxHeight = Math.Max(MainScrollViewer.ViewportHeight - 150, 0);

        // Position: just below the entry card, anchored to its left edge.
        // CompactList is in MainScrollViewer's coordinate space; popup is at root.
        var transform = fe.TransformToVisual(MainScrollViewer);
        // Four pixels below the bottom edge of the card.
        var pos = transform.TransformPoint(new Point(0, fe.ActualHeight + 4));
        // Keeps 20 pixels between the popup's right edge and the scroll viewer's right edge.
        var posXMax = MainScrollViewer.ActualWidth - FileSourcePopup.Width - 20;

        NestedSourcePopup.HorizontalOffset = Math.Min(pos.X, posXMax);
        NestedSourcePopup.VerticalOffset = pos.Y;

        NestedSourcePopup.IsOpen = true;
    }

    /// <summary>
    /// Bubbling PointerExited handler on the card root; closes the popup.
    /// </summary>
    private void CompactList_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        NestedSourcePopup.IsOpen = false;
    }

    /// <summary>
    /// Secondary dismissal: a tap on the card closes the popup.
    /// </summary>
    private void CompactList_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        NestedSourcePopup.IsOpen = false;
    }

    /// <summary>
    /// On selection we dispatch to the picked row and clear the selection so
    /// the next click fires again.
    /// </summary>
    private void NestedSourcePopup_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListView listView) return;
        if (listView.SelectedItems.Count == 0) return;
        if (FileSourcePopup.HoveredMediaFile is not MediaFile mediaFile) return;

        // SelectedItems can hold several rows. We only act on the most
        // recently added item, then clear the whole selection.
        int clickedIndex = listView.Items.IndexOf(listView.SelectedItems[^1]);
        // Clearing the selection raises this event again; that second call ends at the
        // empty-selection check.
        listView.SelectedItem = null;
        SwitchTitleSource(mediaFile, clickedIndex);
    }
}
