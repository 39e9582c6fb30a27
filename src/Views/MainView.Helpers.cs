/*
 * Part of MainView that holds shared fonts and brushes, a culture-independent format helper, a
 * disposable wrapper that stops a dispatcher timer, a code-built row for the album-level list, and
 * a full-screen switcher for an AppWindow. The switcher saves the presenter in use and its
 * maximized state when entering full screen. ExitFullScreen restores both, and does nothing unless
 * EnterFullScreen ran first.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.ViewModels;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using LosslessExtract.Core;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    // Plate margin while not in full screen: 15px left/right, 75px top, 20px bottom.
    private static readonly Thickness WindowedPlateMargin = new(left: 15, top: 75, right: 15, bottom: 20);

    private static readonly FontFamily UpsampledMonoFont = new("Consolas");
    private static readonly SolidColorBrush UpsampledRedBrush = new(
        Windows.UI.Color.FromArgb(255, 245, 115, 104));
    /// <summary>
    /// Same colour as the red brush at alpha 41 of 255, so it draws as a faint translucent tint.
    /// </summary>
    private static readonly SolidColorBrush UpsampledRedTintBrush = new(
        Windows.UI.Color.FromArgb(41, 245, 115, 104));
    private static readonly SolidColorBrush UpsampledSecondaryBrush = new(
        Windows.UI.Color.FromArgb(255, 167, 166, 163));
    private static readonly SolidColorBrush UpsampledPrimaryBrush = new(
        Windows.UI.Color.FromArgb(255, 255, 255, 255));

    /// <summary>
    /// Formats with the invariant culture, so FormatInvariant("{0:F1}", 2.5) gives "2.5" even where
    /// the user's locale uses a comma separator.
    /// </summary>
    internal static string FormatInvariant(string format, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);

    private sealed class UiTimerHandle : IDisposable
    {
        private readonly DispatcherQueueTimer _timer;

        public UiTimerHandle(DispatcherQueueTimer timer) => _timer = timer;

        /// <summary>
        /// Disposing only stops the timer, so it can be ended through a using block or held as a
        /// handle.
        /// </summary>
        public void Dispose() => _timer.Stop();
    }

    // Row of the album-level list: the level's name, followed by a glyph shown only when
    // the level carries one.
    private StackPanel CreateSacdAlbumLevelItemRow()
    {
        const string converterKey = "BoolToVisibilityConverter";
        // The control's own resources take precedence; the application-wide dictionary is the
        // fallback.
        var converter = (IValueConverter)(Resources.ContainsKey(converterKey)
            ? Resources[converterKey]
            : Application.Current.Resources[converterKey]);

        var name = new TextBlock();
        // OneTime bindings read the item once, so later changes to Name or ShowsGlyph are not
        // reflected in the row.
        name.SetBinding(TextBlock.TextProperty, new Binding
        {
            Path = new PropertyPath(nameof(SacdAlbumLevelItem.Name)),
            Mode = BindingMode.OneTime,
        });

        var glyph = new Image();
        glyph.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Path = new PropertyPath(nameof(SacdAlbumLevelItem.ShowsGlyph)),
            Mode = BindingMode.OneTime,
            Converter = converter,
        });

        var row = new StackPanel();
        row.Children.Add(name);
        row.Children.Add(glyph);
        return row;
    }

    private sealed class AppWindowPlate : IPlateWindow
    {
        private readonly AppWindow _window;
        private AppWindowPresenter? _windowed;
        private bool _wasMaximized;

        public AppWindowPlate(AppWindow window) => _window = window;

        public bool IsFullScreen => _window.Presenter.Kind == AppWindowPresenterKind.FullScreen;

        public void EnterFullScreen()
        {
            _windowed = _window.Presenter;
            // Non-overlapped presenters fail the pattern, so they count as not maximized.
            _wasMaximized = _windowed is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
            _window.SetPresenter(AppWindowPresenterKind.FullScreen);
        }

        public void ExitFullScreen()
        {
            // Without a saved presenter there is nothing to restore.
            if (_windowed == null) return;
            _window.SetPresenter(_windowed);
            // Re-maximizes only when the restored presenter is overlapped and not already
            // maximized.
            if (_wasMaximized && _window.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Maximized } restored)
                restored.Maximize();
        }
    }
}
