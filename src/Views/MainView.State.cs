using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// The view's own state that its parts share: sidebar drag, transport seeking, tour, inline title
/// editing, the full-size artwork and the inline cue-time editor's placement.
/// </summary>
public sealed partial class MainView
{
    // The sidebar is never narrower than its file rows need, nor wider than this whatever the window.
    private const double SidebarMinWidth = 280;
    private const double SidebarAbsoluteMaxWidth = 720;

    private bool _sidebarDragging;
    private double _sidebarDragStartX;
    private double _sidebarDragStartWidth;

    // True from a press on the playback slider until its release: only then do value changes seek.
    private bool _isUserSeekingPlayback;

    private bool _tourHooked;
    private TourStop? _openTourStop;

    // The inline title edit in progress: what is edited, where, and the box shown for it.
    private string? _editingChapterKey;
    private MediaFile? _editingFile;
    private TextBlock? _editingTextBlock;
    private TextBox? _activeEditBox;
    private string? _newTitleToApply;

    // The picture shown in the full-size artwork overlay, kept for its Save button.
    private byte[]? _artworkFullSizeData;

    private TagService? _tagService;

    private void OnCueTimeEditBoxSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCueTimeEditBoxRight();

    /// <summary>
    /// Keeps the cue-time editor's right edge inside the bar it opens over: the box may grow with
    /// its text only up to the bar's width, and scrolls beyond that.
    /// </summary>
    private void UpdateCueTimeEditBoxRight()
    {
        if (CueTimeEditFlyout.Parent is not FrameworkElement bar || bar.ActualWidth <= 0)
            return;
        var room = bar.ActualWidth - CueTimeEditFlyout.Padding.Left - CueTimeEditFlyout.Padding.Right
                   - CueTimeEditFlyout.BorderThickness.Left - CueTimeEditFlyout.BorderThickness.Right;
        CueTimeEditTextBox.MaxWidth = Math.Max(CueTimeEditTextBox.MinWidth, room);
    }
}
