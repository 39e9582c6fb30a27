/*
 * Drives PlatePresentation against a fake window whose full-screen flag the test can also set
 * directly, with picture availability read through a closure over a local flag. Full screen is
 * refused without a picture, dropped once the picture goes, followed when the window enters it by
 * itself, and left through Escape.
 */
using LosslessExtract.Core.Services.Preview;

namespace LosslessExtract.Core.Tests;

public class PlatePresentationTests
{
    private sealed class Window : IPlateWindow
    {
        public bool IsFullScreen { get; set; }
        public void EnterFullScreen() => IsFullScreen = true;
        public void ExitFullScreen() => IsFullScreen = false;
    }

    [Fact]
    public void FullScreenLastsOnlyWhileThereIsSomethingToWatch()
    {
        var window = new Window();
        var picture = false;
        var presentation = new PlatePresentation(window, () => picture);
        var changes = 0;
        presentation.FullScreenChanged += () => changes++;

        presentation.ToggleFullScreen();
        Assert.False(presentation.IsFullScreen);

        picture = true;
        presentation.ToggleFullScreen();
        Assert.True(window.IsFullScreen && presentation.IsFullScreen);

        picture = false;
        presentation.PictureOrPlaybackChanged();
        Assert.False(window.IsFullScreen || presentation.IsFullScreen);
        Assert.False(presentation.Escape());

        // Full screen taken by the system (Alt+Enter) is followed, and Escape gives it back.
        window.IsFullScreen = true;
        presentation.WindowChanged();
        Assert.True(presentation.Escape());
        // The four events match entering, leaving when the picture went, following the window, and
        // leaving by Escape.
        Assert.Equal(4, changes);
    }
}
