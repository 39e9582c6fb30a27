/*
 * Sets up, feeds and tears down the video plate. InitializePlate wires a hover tracker driven by
 * one-shot UI timers, a full-screen presenter over the main window, and an Escape accelerator;
 * PlateViewUnloaded releases them and nulls the fields, so the next Loaded builds them afresh.
 * Pointer handlers report moves and exits to the hover tracker and show the cursor again. Presses
 * and keys on the surface pause, resume and seek through the view model, while the bar's buttons
 * call straight into it or into the presenter.
 */
using System.Runtime.InteropServices;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace LosslessExtract.Views;

/// <summary>
/// The video plate's state and wiring: the picture buffers the frame sink fills, the hover that shows the bar, full
/// screen, and the bar's buttons.
/// </summary>
public sealed partial class MainView
{
    // Gap between the plate bar and the bottom of the plate; the upsampled popover pads by the same amount.
    private const double PlateBarBottomGap = 16;

    /// <summary>
    /// A null _plateHover means the plate is not wired; InitializePlate and PlateViewUnloaded both
    /// key on it.
    /// </summary>
    private PlateHover? _plateHover;
    private PlatePresentation? _platePresentation;
    private AppWindow? _plateAppWindow;
    private Window? _plateWindow;
    private KeyboardAccelerator? _escapeAccelerator;
    private IDisposable? _plateBarResync;
    private bool _pointerOverPlate;
    private bool _cursorHidden;
    private BitmapImage? _fullScreenEnterIcon;
    private BitmapImage? _fullScreenExitIcon;
    private double _sidebarWidthBeforeFullScreen;
    private DropShadow? _plateShadow;
    private SpriteVisual? _plateShadowVisual;

    private WriteableBitmap? _videoBitmap;
    private Stream? _videoPixelStream;
    private int _videoWidth;
    private int _videoHeight;
    private bool _videoSourceAttached;
    /// <summary>
    /// Read by the full-screen presenter's keep-alive check in InitializePlate.
    /// </summary>
    private bool _videoPictureUp;
    private WriteableBitmap? _overlayBitmap;
    private Stream? _overlayPixelStream;
    private int _overlayWidth;
    private int _overlayHeight;

    private bool IsPlateFullScreen => _platePresentation?.IsFullScreen ?? false;

    /// <summary>Runs on every Loaded; PlateViewUnloaded undoes it.</summary>
    private void InitializePlate()
    {
        // Already wired: subscribing again would add a second set of window handlers and a second
        // Escape accelerator.
        if (_plateHover is not null)
        {
            return;
        }

        _plateHover = new PlateHover(ScheduleOnUiThread);
        _plateHover.ShownChanged += PlateHover_ShownChanged;

        _plateWindow = App.Current.MainWindow;
        _plateAppWindow = _plateWindow?.AppWindow;
        // Without a main window or AppWindow there is no presenter, so IsPlateFullScreen stays
        // false and the full-screen button does nothing.
        if (_plateWindow is not null && _plateAppWindow is not null)
        {
            // Full screen stays only while there is a picture, or one on its way, or sound from the disc.
            _platePresentation = new PlatePresentation(new AppWindowPlate(_plateAppWindow), () =>
                _videoPictureUp || ViewModel is { PlatePictureOnItsWay: true } or { IsPlaying: true } or { IsInDiscMenu: true });
            _platePresentation.FullScreenChanged += PlatePresentation_FullScreenChanged;
            _plateAppWindow.Changed += PlateAppWindow_Changed;
            _plateWindow.Activated += PlateWindow_Activated;
        }

        _escapeAccelerator = new KeyboardAccelerator { Key = VirtualKey.Escape };
        _escapeAccelerator.Invoked += EscapeAccelerator_Invoked;
        KeyboardAccelerators.Add(_escapeAccelerator);

        EnsurePlateBarShadow();
        UpdatePlateBar();
    }

    private void PlateViewUnloaded()
    {
        // Disposing the resync handle and the hover stops their pending timers before the view
        // goes.
        _plateBarResync?.Dispose();
        _plateBarResync = null;
        _plateHover?.Dispose();
        _plateHover = null;
        if (_plateAppWindow is not null)
        {
            _plateAppWindow.Changed -= PlateAppWindow_Changed;
        }
        if (_plateWindow is not null)
        {
            _plateWindow.Activated -= PlateWindow_Activated;
        }
        // Clearing these lets the next InitializePlate pass its guard and rebuild the plate.
        _platePresentation = null;
        _plateAppWindow = null;
        _plateWindow = null;
        if (_escapeAccelerator is not null)
        {
            KeyboardAccelerators.Remove(_escapeAccelerator);
            _escapeAccelerator = null;
        }
        // ShowCursor keeps a count: a hidden cursor must be given back before the view goes.
        SetCursorHidden(false);
    }

    /// <summary>
    /// Gives PlateHover a scheduler whose actions run once, after the delay, on the UI thread; the
    /// returned handle lets it drop a pending action.
    /// </summary>
    private IDisposable ScheduleOnUiThread(TimeSpan delay, Action action)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => action();
        timer.Start();
        return new UiTimerHandle(timer);
    }

    private void PlateViewport_PointerMoved(object sender, PointerRoutedEventArgs e) => PlatePointerMoved();

    private void PlateSurface_PointerMoved(object sender, PointerRoutedEventArgs e) => PlatePointerMoved();

    private void PlatePointerMoved()
    {
        // Each move restarts the hover's quiet spell, so the bar stays up while the pointer keeps
        // moving.
        _pointerOverPlate = true;
        SetCursorHidden(false);
        _plateHover?.Poke();
    }

    private void PlateViewport_PointerExited(object sender, PointerRoutedEventArgs e) => PlatePointerLeft();

    private void PlateSurface_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Moving from the surface onto the bar is not leaving the plate.
        if (PointerInside(PlateBar))
        {
            return;
        }
        // Only a real exit from the plate clears the flag and tells the hover to hide.
        PlatePointerLeft();
    }

    private void PlatePointerLeft()
    {
        _pointerOverPlate = false;
        SetCursorHidden(false);
        _plateHover?.Left();
    }

    private void PlateBar_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (_plateHover is null)
        {
            return;
        }
        // While the flag is set the pointer counts as on the bar rather than over the picture.
        _plateHover.OnBar = true;
        _plateHover.Poke();
    }

    private void PlateBar_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (_plateHover is null)
        {
            return;
        }
        // Back over the plate: the bar hides after the usual quiet spell.
        _plateHover.OnBar = false;
        _plateHover.Poke();
    }

    private void PlateSurface_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Focus lets PlateSurface_KeyDown receive Space and the arrow keys after a click.
        if (PlateSurface.IsTabStop)
        {
            PlateSurface.Focus(FocusState.Pointer);
        }
        // A click on the picture pauses or resumes, as in a player.
        if (ViewModel is { IsPlaying: true })
        {
            ViewModel.TogglePause();
            e.Handled = true;
        }
    }

    private void PlateSurface_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        switch (e.Key)
        {
            case VirtualKey.Space:
                ViewModel.TogglePause();
                break;
            case VirtualKey.Left:
                // Clamped at zero: at 7, Left seeks to 0, not to -3.
                ViewModel.SeekTo(Math.Max(0, ViewModel.CurrentTime - 10));
                break;
            case VirtualKey.Right:
                // Not clamped here; the view model's SeekTo gets the end case.
                ViewModel.SeekTo(ViewModel.CurrentTime + 10);
                break;
            // Other keys return without setting Handled, so they still reach the rest of the view.
            default:
                return;
        }
        e.Handled = true;
    }

    private void PlateFullScreenButton_Click(object sender, RoutedEventArgs e) => _platePresentation?.ToggleFullScreen();

    private void PlateStopButton_Click(object sender, RoutedEventArgs e) => ViewModel?.StopPlayback();

    private void PlateTopMenuButton_Click(object sender, RoutedEventArgs e) => ViewModel?.ShowTopMenu();

    private void PlatePopupButton_Click(object sender, RoutedEventArgs e) => ViewModel?.ShowPopupMenu();

    /// <summary>
    /// GetCursorPos returns the cursor in screen coordinates, which ScreenToClient turns into the
    /// given window's client coordinates.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint point);

    /// <summary>
    /// ShowCursor moves a display counter up or down by one and the cursor shows while it is zero
    /// or more, so every hide needs a matching show.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int ShowCursor([MarshalAs(UnmanagedType.Bool)] bool show);
}
