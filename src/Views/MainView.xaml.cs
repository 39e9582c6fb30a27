/*
 * Drives the video preview "plate": frames and overlays arrive from any thread through the
 * IVideoFrameSink methods and are queued onto the UI thread. There they are copied into
 * WriteableBitmaps, and the plate is animated in or out over the idle drop zone. _videoSessionId
 * is shared state that lets queued work for an older session drop itself, and _videoPictureUp
 * records whether the plate is shown. The floating control bar follows the _plateHover state for
 * opacity and cursor hiding, and its position follows the plate layout. Full-screen changes from
 * _platePresentation collapse the surrounding chrome and re-run layout, the bar update and a hover
 * resync, in that order.
 */
using System;
using System.IO;
using System.Linq;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage;
using WinRT.Interop;
using Windows.UI;
using WinRT;
using LosslessExtract.Services;
using LosslessExtract.ViewModels;
using LosslessExtract.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics;
using System.Numerics;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Markup;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Windows.Graphics.Imaging;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    #region Video Plate

    /// <summary>
    /// Runs when the hover state flips. The bar takes hits only while shown, and its opacity eases
    /// out to 1 over 180 ms or eases in to 0 over 250 ms. The cursor is asked to hide when the bar
    /// hides, and SetCursorHidden may still refuse.
    /// </summary>
    private void PlateHover_ShownChanged()
    {
        // A missing hover machine counts as hidden, so the bar becomes inert.
        var shown = _plateHover?.Shown ?? false;
        PlateBar.IsHitTestVisible = shown;

        var visual = ElementCompositionPreview.GetElementVisual(PlateBar);
        var compositor = visual.Compositor;
        var animation = compositor.CreateScalarKeyFrameAnimation();
        // Only the end keyframe is given, so the fade starts from whatever opacity is current and
        // a reversal mid-fade carries on without a jump.
        animation.InsertKeyFrame(
            1f, shown ? 1f : 0f,
            shown
                ? compositor.CreateCubicBezierEasingFunction(new Vector2(0f, 0f), new Vector2(0.58f, 1f))
                : compositor.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0f), new Vector2(1f, 1f)));
        animation.Duration = TimeSpan.FromMilliseconds(shown ? 180 : 250);
        visual.StartAnimation("Opacity", animation);
        SetCursorHidden(!shown);
    }

    private void UpdatePlateBar()
    {
        var controls = ViewModel?.PlateControls;
        // With no PlateControls, every disc-specific button and its divider collapses together.
        var visibility = controls is not null ? Visibility.Visible : Visibility.Collapsed;
        PlatePopupHost.Visibility = visibility;
        PlatePopupDivider.Visibility = visibility;
        PlateTopMenuHost.Visibility = visibility;
        PlateStopHost.Visibility = visibility;
        PlateStopDivider.Visibility = visibility;

        if (controls is not null)
        {
            // Unavailable buttons fade rather than disappear, so the bar never reflows under the cursor.
            SetPlateBarButton(PlatePopupHost, PlatePopupButton, controls.PopupAvailable, controls.PopupToolTip);
            SetPlateBarButton(PlateTopMenuHost, PlateTopMenuButton, true, controls.TopMenuToolTip);
        }

        // The plate surface only takes keyboard focus while a video disc session is live.
        PlateSurface.IsTabStop = controls is { Disc: PlateDisc.VideoDvd, SessionLive: true };

        var fullScreen = IsPlateFullScreen;
        // Each icon is created on first use and cached in its field through ??=, so toggling full
        // screen reuses the same bitmap.
        PlateFullScreenIcon.Source = fullScreen
            ? _fullScreenExitIcon ??= new BitmapImage(new Uri("ms-appx:///Assets/Icons/plate-fullscreen-exit.png"))
            : _fullScreenEnterIcon ??= new BitmapImage(new Uri("ms-appx:///Assets/Icons/plate-fullscreen-enter.png"));
        ToolTipService.SetToolTip(PlateFullScreenHost, fullScreen ? "Exit Full Screen" : "Full Screen");

        // The bar layer stays visible in full screen even when no picture is up.
        PlateBarLayer.Visibility = _videoPictureUp || fullScreen ? Visibility.Visible : Visibility.Collapsed;
        PositionPlateBar();
    }

    /// <summary>
    /// A disabled button is dimmed to 35% opacity and made non-interactive on both IsEnabled and
    /// IsHitTestVisible. The tooltip sits on the host, so it is set there whatever the button's
    /// state.
    /// </summary>
    private static void SetPlateBarButton(FrameworkElement host, Button button, bool enabled, string toolTip)
    {
        host.Opacity = enabled ? 1.0 : 0.35;
        button.IsEnabled = enabled;
        button.IsHitTestVisible = enabled;
        ToolTipService.SetToolTip(host, toolTip);
    }

    /// <summary>
    /// Sets the bar's bottom margin so that it floats PlateBarBottomGap above the plate itself. For
    /// example, with a 600-high host and a 400-high plate, the letterbox below the plate is 100,
    /// and that is added to the gap.
    /// </summary>
    private void PositionPlateBar()
    {
        var bottomGap = PlateBarBottomGap;
        if (_videoPictureUp && VideoPlateBorder.Height > 0 && VideoPreviewHost.ActualHeight > 0)
        {
            // The gap is measured from the plate's bottom edge, not the stage's.
            bottomGap += Math.Max(0, (VideoPreviewHost.ActualHeight - VideoPlateBorder.Height) / 2);
        }

        var margin = new Thickness(0, 0, 0, bottomGap);
        // Both UpdateVideoPlateLayout and UpdatePlateBar call this method, so an unchanged margin
        // returns early and avoids a needless hover resync.
        if (PlateBar.Margin == margin)
        {
            return;
        }

        PlateBar.Margin = margin;
        // The bar moved under (or away from) the cursor without a pointer event, so the hover machine has to poll
        // once before the next show - otherwise the bar could flash back and forth.
        ResyncPlateBarHoverSoon();
    }

    /// <summary>
    /// Builds a drop shadow shaped by PlateBarShape's alpha mask on a transparent sprite.
    /// RelativeSizeAdjustment of One keeps the sprite sized to its host without further code. There
    /// is no existing-visual check, so each call attaches a new sprite in place of the previous
    /// child visual.
    /// </summary>
    private void EnsurePlateBarShadow()
    {
        var compositor = ElementCompositionPreview.GetElementVisual(PlateBarShadowHost).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.BlurRadius = 16f;
        shadow.Offset = new Vector3(0f, 3f, 0f);
        shadow.Color = Color.FromArgb(0x59, 0, 0, 0);
        shadow.Mask = PlateBarShape.GetAlphaMask();
        var host = compositor.CreateSpriteVisual();
        host.Brush = compositor.CreateColorBrush(Microsoft.UI.Colors.Transparent);
        host.RelativeSizeAdjustment = Vector2.One;
        host.Shadow = shadow;
        ElementCompositionPreview.SetElementChildVisual(PlateBarShadowHost, host);
    }

    /// <summary>
    /// Re-polls the hover machine 120 ms after the latest call. Any handle still pending is
    /// disposed before a new one is scheduled, so a burst of layout changes leads to one check.
    /// </summary>
    private void ResyncPlateBarHoverSoon()
    {
        if (_plateHover is null)
        {
            return;
        }

        _plateBarResync?.Dispose();
        _plateBarResync = ScheduleOnUiThread(TimeSpan.FromMilliseconds(120), () =>
        {
            // The field is cleared first so that anything the handler triggers can schedule a
            // fresh check.
            _plateBarResync = null;
            if (_plateHover is null)
            {
                return;
            }

            // The cursor counts as on the bar only while the bar is shown, so a hidden bar under
            // the cursor can't hold itself open. Poke keeps it up, and Left starts its hide.
            var inside = _plateHover.Shown && PointerInside(PlateBar);
            _plateHover.OnBar = inside;
            if (inside)
            {
                _plateHover.Poke();
            }
            else
            {
                _plateHover.Left();
            }
        });
    }

    // Cursor-relative hit test instead of PointerMoved: the host stops receiving pointer events when the bar appears
    // under a stationary cursor.
    private bool PointerInside(FrameworkElement element)
    {
        // Returns false when there is no XamlRoot or window, or when either cursor call fails. The
        // client point is in physical pixels and is divided by RasterizationScale to get view
        // units. At scale 1.5, client point (300,150) becomes (200,100) and is tested against the
        // element's bounds transformed to the root.
        if (XamlRoot is null || _plateAppWindow is null
            || !GetCursorPos(out var point) || !ScreenToClient(Microsoft.UI.Win32Interop.GetWindowFromWindowId(_plateAppWindow.Id), ref point))
        {
            return false;
        }

        var scale = XamlRoot.RasterizationScale;
        var transform = element.TransformToVisual(null);
        return transform.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight))
            .Contains(new Point(point.X / scale, point.Y / scale));
    }

    /// <summary>
    /// A picture or playback change re-renders the bar and then tells the presentation object, in
    /// that order.
    /// </summary>
    private void PlatePictureChanged()
    {
        UpdatePlateBar();
        _platePresentation?.PictureOrPlaybackChanged();
    }

    private void PlatePresentation_FullScreenChanged()
    {
        var fullScreen = IsPlateFullScreen;
        var visibility = fullScreen ? Visibility.Collapsed : Visibility.Visible;

        TitleBarRow.Height = new GridLength(fullScreen ? 0 : 32);
        TitleBarLeftSection.Visibility = visibility;
        TitleBarDivider.Visibility = visibility;
        TitleBarRightSection.Visibility = visibility;

        if (fullScreen)
        {
            // The sidebar width is saved before both columns are zeroed so that leaving full
            // screen can restore it through SetSidebarWidth.
            _sidebarWidthBeforeFullScreen = ContentSidebarColumn.Width.Value;
            SidebarColumn.Width = new GridLength(0);
            ContentSidebarColumn.Width = new GridLength(0);
        }
        else
        {
            SetSidebarWidth(_sidebarWidthBeforeFullScreen);
        }

        TitleBarSplitColumn.Width = new GridLength(fullScreen ? 0 : 1);
        ContentSplitColumn.Width = new GridLength(fullScreen ? 0 : 1);
        SidebarPanel.Visibility = visibility;
        ContentSplitter.Visibility = visibility;
        SidebarGripStrip.Visibility = visibility;

        TabStripRow.Height = fullScreen ? new GridLength(0) : GridLength.Auto;
        TabStripBorder.Visibility = visibility;
        // Leaving full screen puts the tab content row back at 1.3 star.
        TabContentRow.Height = fullScreen ? new GridLength(0) : new GridLength(1.3, GridUnitType.Star);
        TabContentGrid.Visibility = visibility;
        BottomControlBar.Visibility = visibility;
        PlateViewport.Visibility = fullScreen ? Visibility.Visible : Visibility.Collapsed;

        VideoPreviewHost.Margin = fullScreen ? new Thickness(0) : WindowedPlateMargin;
        // The bar layer copies the host's margin so the bar stays aligned with the plate area in
        // both modes.
        PlateBarLayer.Margin = VideoPreviewHost.Margin;
        VideoPlateBorder.CornerRadius = new CornerRadius(fullScreen ? 0 : 8);
        VideoPlateBorder.BorderThickness = new Thickness(fullScreen ? 0 : 1);
        if (_plateShadowVisual is not null)
        {
            _plateShadowVisual.IsVisible = !fullScreen;
        }

        // The cursor is shown on every transition. The resync at the end is needed because the bar
        // moved under a cursor that may not have moved.
        SetCursorHidden(false);
        UpdateVideoPlateLayout();
        UpdatePlateBar();
        ResyncPlateBarHoverSoon();
    }

    private void PlateAppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // The OS can change the presenter without going through our commands (Alt+Enter, snap to DWM fullscreen).
        if (args.DidPresenterChange)
        {
            _platePresentation?.WindowChanged();
        }
    }

    private void PlateWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Leaving the window gives the cursor back; letting the stale hidden state linger would desync it.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            SetCursorHidden(false);
        }
    }

    private void EscapeAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Escape reaches the presentation only when no real popup is open, so an open menu or
        // flyout gets the key instead. The key is marked handled only when Escape returns true;
        // otherwise it passes on to other handlers.
        if (_platePresentation is null || AnyPopupOpen())
        {
            return;
        }

        args.Handled = _platePresentation.Escape();
    }

    /// <summary>
    /// Tooltips are ignored because they open on mere hover and would otherwise block Escape and
    /// cursor hiding.
    /// </summary>
    private bool AnyPopupOpen()
        => XamlRoot is not null
           && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Any(popup => popup.Child is not ToolTip);

    private void SetCursorHidden(bool hidden)
    {
        // Calls with an unchanged state do nothing. As a result ShowCursor(false) and
        // ShowCursor(true) always alternate, each hide matched by one show.
        if (hidden == _cursorHidden)
        {
            return;
        }

        // Never hide while a popup is open: the cursor must stay usable for the controls the popup owns.
        if (hidden && (!IsPlateFullScreen || !_pointerOverPlate || AnyPopupOpen()))
        {
            return;
        }

        ShowCursor(!hidden);
        _cursorHidden = hidden;
    }

    public void BeginSession(int sessionId, int pixelWidth, int pixelHeight)
    {
        // The session fields are replaced on the UI thread. A new bitmap sized to the video is
        // created, and clearing _videoSourceAttached makes the first frame attach it and reveal
        // the plate.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            _videoSessionId = sessionId;
            _videoWidth = pixelWidth;
            _videoHeight = pixelHeight;
            _videoSourceAttached = false;
            _videoBitmap = new WriteableBitmap(pixelWidth, pixelHeight);
            _videoPixelStream = _videoBitmap.PixelBuffer.AsStream();
        });
    }

    public void PublishFrame(int sessionId, byte[] bgraFrame, Action onConsumed)
    {
        // onConsumed runs exactly once per call. It runs in the finally block after the UI-thread
        // work, even for a stale session or a failed write, or it runs at once when the enqueue is
        // refused.
        if (!DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    // Frames queued before a newer BeginSession or a ClearPicture carry an old id
                    // and are dropped here.
                    if (sessionId != _videoSessionId || _videoBitmap is null || _videoPixelStream is null)
                    {
                        return;
                    }

                    _videoPixelStream.Position = 0;
                    // The whole array is copied from offset 0, so a frame is expected to be
                    // pixelWidth × pixelHeight × 4 BGRA bytes for the session's size.
                    _videoPixelStream.Write(bgraFrame, 0, bgraFrame.Length);
                    _videoBitmap.Invalidate();

                    // Only the first frame of a session attaches the source, lays out and animates
                    // the plate in; later frames just Invalidate.
                    if (!_videoSourceAttached)
                    {
                        _videoSourceAttached = true;
                        VideoPlateImage.Source = _videoBitmap;
                        UpdateVideoPlateLayout();
                        ShowVideoPlate();
                    }
                }
                finally
                {
                    onConsumed();
                }
            }))
        {
            onConsumed();
        }
    }

    public void ClearPicture()
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            // The value -1 stops matching the previous session id, so frames and overlays still
            // queued for it are dropped.
            _videoSessionId = -1;
            HideVideoPlate();
        });
    }

    public void PublishOverlay(int sessionId, byte[]? bgra, int pixelWidth, int pixelHeight)
    {
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            // Missing or too-short overlay data clears the overlay whatever the session. A 720×480
            // overlay, for example, needs at least 1,382,400 bytes.
            if (bgra is null || pixelWidth <= 0 || pixelHeight <= 0
                || bgra.Length < pixelWidth * pixelHeight * 4)
            {
                ClearOverlay();
                return;
            }

            // Valid data for a stale session is ignored and the current overlay is left in place.
            if (sessionId != _videoSessionId)
            {
                return;
            }

            // The overlay bitmap is reused while its size holds and rebuilt on any size change,
            // with the old stream disposed first.
            if (_overlayBitmap is null || _overlayPixelStream is null
                || _overlayWidth != pixelWidth || _overlayHeight != pixelHeight)
            {
                _overlayPixelStream?.Dispose();
                _overlayBitmap = new WriteableBitmap(pixelWidth, pixelHeight);
                _overlayPixelStream = _overlayBitmap.PixelBuffer.AsStream();
                _overlayWidth = pixelWidth;
                _overlayHeight = pixelHeight;
            }

            _overlayPixelStream.Position = 0;
            // Exactly width × height × 4 bytes are written, so any trailing bytes in a longer
            // array are ignored.
            _overlayPixelStream.Write(bgra, 0, pixelWidth * pixelHeight * 4);
            _overlayBitmap.Invalidate();

            // Source is reassigned only when the bitmap object changed.
            if (!ReferenceEquals(VideoOverlayImage.Source, _overlayBitmap))
            {
                VideoOverlayImage.Source = _overlayBitmap;
            }
        });
    }

    /// <summary>
    /// Calling this while the plate is up does nothing. Otherwise the host fades in from 0 and
    /// scales from 98.5% to full over 260 ms, while the idle drop-zone content fades out and
    /// shrinks to 98%.
    /// </summary>
    private void ShowVideoPlate()
    {
        if (_videoPictureUp)
        {
            return;
        }

        _videoPictureUp = true;
        VideoPreviewHost.Visibility = Visibility.Visible;
        EnsurePlateShadow();

        var hostVisual = ElementCompositionPreview.GetElementVisual(VideoPreviewHost);
        var compositor = hostVisual.Compositor;
        // The centre point is taken from the current size so the scale grows from the middle
        // rather than the top-left.
        hostVisual.CenterPoint = new Vector3(
            (float)(VideoPreviewHost.ActualWidth / 2), (float)(VideoPreviewHost.ActualHeight / 2), 0);
        var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(0.2f, 0.8f), new Vector2(0.2f, 1f));

        var opacity = compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(0f, 0f);
        opacity.InsertKeyFrame(1f, 1f, easing);
        opacity.Duration = TimeSpan.FromMilliseconds(260);
        var scale = compositor.CreateVector3KeyFrameAnimation();
        scale.InsertKeyFrame(0f, new Vector3(0.985f, 0.985f, 1f));
        scale.InsertKeyFrame(1f, Vector3.One, easing);
        scale.Duration = TimeSpan.FromMilliseconds(260);
        hostVisual.StartAnimation("Opacity", opacity);
        hostVisual.StartAnimation("Scale", scale);

        var idleVisual = ElementCompositionPreview.GetElementVisual(DropZoneIdleContent);
        idleVisual.CenterPoint = new Vector3(
            (float)(DropZoneIdleContent.ActualWidth / 2), (float)(DropZoneIdleContent.ActualHeight / 2), 0);
        var idleFade = compositor.CreateScalarKeyFrameAnimation();
        idleFade.InsertKeyFrame(1f, 0f, easing);
        idleFade.Duration = TimeSpan.FromMilliseconds(260);
        var idleScale = compositor.CreateVector3KeyFrameAnimation();
        idleScale.InsertKeyFrame(1f, new Vector3(0.98f, 0.98f, 1f), easing);
        idleScale.Duration = TimeSpan.FromMilliseconds(260);
        idleVisual.StartAnimation("Opacity", idleFade);
        idleVisual.StartAnimation("Scale", idleScale);
        // The idle content under the picture stops taking input while the picture covers it.
        DropZoneIdleContent.IsHitTestVisible = false;

        // The drop border is dimmed while a picture is up; HideVideoPlate restores the stronger
        // 0x4D alpha.
        DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(0x2B, 0x80, 0x80, 0x80));
        PlatePictureChanged();
    }

    private void HideVideoPlate()
    {
        // Bitmaps and streams are released on every call, even when the plate is already hidden.
        VideoPlateImage.Source = null;
        _videoPixelStream?.Dispose();
        _videoPixelStream = null;
        _videoBitmap = null;
        _videoSourceAttached = false;
        ClearOverlay();

        if (!_videoPictureUp)
        {
            // When the plate was never shown, the host is simply collapsed without animating.
            VideoPreviewHost.Visibility = Visibility.Collapsed;
            return;
        }

        _videoPictureUp = false;
        var hostVisual = ElementCompositionPreview.GetElementVisual(VideoPreviewHost);
        var compositor = hostVisual.Compositor;
        // The scoped batch tracks the 200 ms fade started before End, so Completed fires once that
        // fade finishes.
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);

        var opacity = compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(1f, 0f);
        opacity.Duration = TimeSpan.FromMilliseconds(200);
        hostVisual.StartAnimation("Opacity", opacity);
        batch.Completed += (_, _) =>
        {
            // A ShowVideoPlate during the fade sets _videoPictureUp again, and this check then
            // keeps the host from collapsing under the new picture.
            if (!_videoPictureUp)
            {
                VideoPreviewHost.Visibility = Visibility.Collapsed;
            }
        };
        batch.End();

        var idleVisual = ElementCompositionPreview.GetElementVisual(DropZoneIdleContent);
        var idleFade = compositor.CreateScalarKeyFrameAnimation();
        idleFade.InsertKeyFrame(1f, 1f);
        idleFade.Duration = TimeSpan.FromMilliseconds(200);
        var idleScale = compositor.CreateVector3KeyFrameAnimation();
        idleScale.InsertKeyFrame(1f, Vector3.One);
        idleScale.Duration = TimeSpan.FromMilliseconds(200);
        idleVisual.StartAnimation("Opacity", idleFade);
        idleVisual.StartAnimation("Scale", idleScale);
        DropZoneIdleContent.IsHitTestVisible = true;

        DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(0x4D, 0x80, 0x80, 0x80));
        PlatePictureChanged();
    }

    private void ClearOverlay()
    {
        VideoOverlayImage.Source = null;
        _overlayPixelStream?.Dispose();
        _overlayPixelStream = null;
        _overlayBitmap = null;
        _overlayWidth = 0;
        _overlayHeight = 0;
    }

    /// <summary>
    /// Fits the video's aspect ratio inside the host, less 8 px padding per side when windowed. For
    /// a 1000×600 host and 720×480 video, the available area is 984×584 at ratio 1.5. Width 984
    /// would need height 656, which is more than 584, so the plate becomes 876×584.
    /// </summary>
    private void UpdateVideoPlateLayout()
    {
        if (_videoWidth <= 0 || _videoHeight <= 0)
        {
            return;
        }

        var pad = IsPlateFullScreen ? 0 : 8.0;
        var availableWidth = VideoPreviewHost.ActualWidth - (pad * 2);
        var availableHeight = VideoPreviewHost.ActualHeight - (pad * 2);
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            return;
        }

        var videoRatio = (double)_videoWidth / _videoHeight;
        var plateWidth = availableWidth;
        var plateHeight = plateWidth / videoRatio;
        if (plateHeight > availableHeight)
        {
            plateHeight = availableHeight;
            plateWidth = plateHeight * videoRatio;
        }

        VideoPlateBorder.Width = plateWidth;
        VideoPlateBorder.Height = plateHeight;
        VideoPlateShadowHost.Width = plateWidth;
        VideoPlateShadowHost.Height = plateHeight;
        // The centre is refreshed so the show animation scales around the middle after a resize.
        ElementCompositionPreview.GetElementVisual(VideoPreviewHost).CenterPoint = new Vector3(
            (float)(VideoPreviewHost.ActualWidth / 2), (float)(VideoPreviewHost.ActualHeight / 2), 0);
        if (_plateShadowVisual is not null)
        {
            _plateShadowVisual.Size = new Vector2((float)plateWidth, (float)plateHeight);
        }

        // The picture and overlay are clipped to the plate's rounded corners so they stay inside the border.
        var clipInset = IsPlateFullScreen ? 0 : 8.0;
        ClipToPlate(VideoPlateImage, plateWidth, plateHeight, clipInset);
        ClipToPlate(VideoOverlayImage, plateWidth, plateHeight, clipInset);
        PositionPlateBar();
    }

    /// <summary>
    /// Clips the element to a rounded rectangle from its origin to the plate size, using the same
    /// radius on all four corners. Each call makes a new clip.
    /// </summary>
    private static void ClipToPlate(UIElement element, double plateWidth, double plateHeight, double cornerRadius)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        var clip = visual.Compositor.CreateRectangleClip();
        clip.Right = (float)plateWidth;
        clip.Bottom = (float)plateHeight;
        var radius = new Vector2((float)cornerRadius);
        clip.TopLeftRadius = radius;
        clip.TopRightRadius = radius;
        clip.BottomLeftRadius = radius;
        clip.BottomRightRadius = radius;
        visual.Clip = clip;
    }

    /// <summary>
    /// Built only once. The mask comes from the picture's alpha so the shadow follows the image.
    /// Its size starts from the shadow host and is then kept in step by UpdateVideoPlateLayout, and
    /// full-screen changes toggle its visibility.
    /// </summary>
    private void EnsurePlateShadow()
    {
        if (_plateShadowVisual is not null)
        {
            return;
        }

        var compositor = ElementCompositionPreview.GetElementVisual(VideoPlateShadowHost).Compositor;
        _plateShadow = compositor.CreateDropShadow();
        _plateShadow.BlurRadius = 30f;
        _plateShadow.Offset = new Vector3(0, 10, 0);
        _plateShadow.Color = Color.FromArgb(0x73, 0, 0, 0);
        _plateShadow.Mask = VideoPlateImage.GetAlphaMask();
        _plateShadowVisual = compositor.CreateSpriteVisual();
        _plateShadowVisual.Brush = compositor.CreateColorBrush(Microsoft.UI.Colors.Transparent);
        _plateShadowVisual.Shadow = _plateShadow;
        _plateShadowVisual.Size = new Vector2(
            (float)VideoPlateShadowHost.Width, (float)VideoPlateShadowHost.Height);
        ElementCompositionPreview.SetElementChildVisual(VideoPlateShadowHost, _plateShadowVisual);
    }

    private bool IsVideoPictureUp => _videoPictureUp;

    #endregion

    /// <summary>
    /// This is null when the DataContext isn't a MainViewModel, which is why callers use ?. on it.
    /// </summary>
    public MainViewModel? ViewModel => DataContext as MainViewModel;
}
