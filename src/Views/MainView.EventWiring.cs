using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// Main view for audio extraction UI
/// Contains titlebar, sidebar, and tabbed content area (Artwork | Console)
/// </summary>
public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>
    /// Wires every named element's events to its handler in one place, so calling this more than
    /// once would subscribe each handler again and fire it repeatedly.
    /// </summary>
    private void AttachElementEventHandlers()
    {
        TourTip.ActionButtonClick += TourTip_ActionButtonClick;
        TourTip.CloseButtonClick += TourTip_CloseButtonClick;
        TourTip.Closed += TourTip_Closed;

        SidebarGripStrip.PointerPressed += SidebarGrip_PointerPressed;
        SidebarGripStrip.PointerMoved += SidebarGrip_PointerMoved;
        SidebarGripStrip.PointerReleased += SidebarGrip_PointerReleased;
        // Cancel and capture loss reuse the release handler so a drag interrupted without a normal
        // pointer release still ends the same way.
        SidebarGripStrip.PointerCanceled += SidebarGrip_PointerReleased;
        SidebarGripStrip.PointerCaptureLost += SidebarGrip_PointerReleased;

        ChooseFolderButton.Click += ChooseFolderButton_Click;
        TagsButton.Click += TagsButton_Click;
        ExtractButton.Click += ExtractButton_Click;

        OutputPathHoverFill.PointerEntered += OutputPath_PointerEntered;
        OutputPathHoverFill.PointerExited += OutputPath_PointerExited;
        OutputPathHoverFill.DoubleTapped += OutputPath_DoubleTapped;

        // DragOver, Drop, DragEnter and DragLeave are all handled for both the drop zone and the
        // artwork tab; each area handles its own drops.
        DropZone.DragOver += DropZone_DragOver;
        // The fuller drop handler: a dropped rip log opens the verifier, as the menu and command line do.
        DropZone.Drop += OnFileDrop;
        DropZone.DragEnter += DropZone_DragEnter;
        DropZone.DragLeave += DropZone_DragLeave;

        ArtworkTab.DragOver += ArtworkTab_DragOver;
        ArtworkTab.DragLeave += ArtworkTab_DragLeave;
        // The fuller drop handler: it checks the image's bytes and resets the drag highlight.
        ArtworkTab.Drop += OnArtworkAreaDrop;

        ExportLogButton.Click += ExportLogButton_Click;
        ClearLogButton.Click += ClearLogButton_Click;

        ArtworkImage.RightTapped += ArtworkImage_RightTapped;
        // The fuller overlay opener: it also captions the picture's pixel size.
        ArtworkImage.DoubleTapped += Artwork_Click;

        ArtworkRadioButton.Checked += ArtworkRadioButton_Checked;
        ConsoleRadioButton.Checked += ConsoleRadioButton_Checked;

        // Pointer movement and exit are tracked on the viewport, the bar and the surface
        // separately, each routed to its own handler.
        PlateViewport.PointerMoved += PlateViewport_PointerMoved;
        PlateViewport.PointerExited += PlateViewport_PointerExited;

        PlateBar.PointerEntered += PlateBar_PointerEntered;
        PlateBar.PointerExited += PlateBar_PointerExited;

        PlateFullScreenButton.Click += PlateFullScreenButton_Click;
        PlateStopButton.Click += PlateStopButton_Click;
        PlateTopMenuButton.Click += PlateTopMenuButton_Click;
        PlatePopupButton.Click += PlatePopupButton_Click;

        PlateSurface.PointerMoved += PlateSurface_PointerMoved;
        PlateSurface.PointerPressed += PlateSurface_PointerPressed;
        PlateSurface.PointerExited += PlateSurface_PointerExited;
        // KeyDown is subscribed on the surface itself, so it reaches this handler only while the
        // surface or a child holds keyboard focus.
        PlateSurface.KeyDown += PlateSurface_KeyDown;

        OpenFileDropZoneButton.Click += OpenFileButton_Click;
        NetworkSacdDropZoneButton.Click += NetworkSACDMenuItem_Click;

        EnterLicenseLink.Click += EnterLicenseLink_Click;
        RenewLink.Click += RenewLink_Click;

        ClearAllButton.Click += ClearAllButton_Click;

        // The slider reports value changes and also press and release, letting the handlers tell a
        // user drag apart from programmatic updates. The slider marks its presses and releases
        // handled itself, so those two are only heard with handledEventsToo.
        PlaybackSlider.ValueChanged += PlaybackSlider_ValueChanged;
        PlaybackSlider.AddHandler(PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PlaybackSlider_PointerPressed), true);
        PlaybackSlider.AddHandler(PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(PlaybackSlider_PointerReleased), true);

        BackwardButton.Click += BackwardButton_Click;
        PlayPauseButton.Click += PlayPauseButton_Click;
        ForwardButton.Click += ForwardButton_Click;
    }
}
