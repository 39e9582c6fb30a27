namespace LosslessExtract.Core.Services.Preview;

/// <summary>
/// Whether the plate fills the screen. Full screen is only offered while there is something to look at
/// (<paramref name="hasPictureOrPlayback"/>); when the picture goes and nothing is on its way, full screen ends
/// by itself so the user is not left in front of a black screen.
/// </summary>
public sealed class PlatePresentation(IPlateWindow window, Func<bool> hasPictureOrPlayback)
{
    private bool _fullScreen = window.IsFullScreen;

    public bool IsFullScreen => _fullScreen;

    public event Action? FullScreenChanged;

    public void ToggleFullScreen()
    {
        if (_fullScreen)
            window.ExitFullScreen();
        else if (hasPictureOrPlayback())
            window.EnterFullScreen();
        WindowChanged();
    }

    /// <summary>Escape leaves full screen; returns whether it was used.</summary>
    public bool Escape()
    {
        if (!_fullScreen) return false;
        window.ExitFullScreen();
        WindowChanged();
        return true;
    }

    /// <summary>The window's presenter changed, possibly without us (Alt+Enter, the OS).</summary>
    public void WindowChanged()
    {
        if (_fullScreen == window.IsFullScreen) return;
        _fullScreen = window.IsFullScreen;
        FullScreenChanged?.Invoke();
    }

    public void PictureOrPlaybackChanged()
    {
        if (_fullScreen && !hasPictureOrPlayback())
            Escape();
    }
}
