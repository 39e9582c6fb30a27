/*
 * Presents one update offer in a small centered window and walks it through offer, download,
 * ready, install and failure. The constructor sets the window up in one of two modes. If the item
 * has no download link, the action button opens the license renewal page and closes. Otherwise it
 * starts a download through UpdateService. Download progress, completion and failure come back
 * through the internal Show methods, which post their UI changes onto the window's
 * DispatcherQueue. The _stage field gates which button presses and callbacks still apply, and
 * _closed stops late work from touching a closed window.
 */
using LosslessExtract.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NetSparkleUpdater;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.System;

namespace LosslessExtract.Views
{
    public sealed partial class UpdateWindow : Window
    {
        /// <summary>
        /// The update being offered; skip, download and install all pass this same item to
        /// UpdateService.
        /// </summary>
        private readonly AppCastItem _item;
        /// <summary>
        /// True when the item carries no download link, in which case the window only points to the
        /// renewal page.
        /// </summary>
        private readonly bool _isRenewal;
        /// <summary>
        /// Each button handler and dispatched callback checks this before acting, so events
        /// arriving in the wrong stage are ignored.
        /// </summary>
        private Stage _stage = Stage.Offer;
        /// <summary>
        /// Set only by ShowReadyToInstall, and read by the action button once the stage is Ready.
        /// </summary>
        private string _downloadPath;
        /// <summary>
        /// Set in OnClosed and checked after every await and in each queued callback.
        /// </summary>
        private bool _closed;

        private enum Stage { Offer, Downloading, Ready, Installing, Failed }

        public UpdateWindow(AppCastItem item, string currentVersion, string currentFullVersion)
        {
            this.InitializeComponent();
            _item = item;
            _isRenewal = string.IsNullOrWhiteSpace(item.DownloadLink);

            SetUpChrome();

            var (version, current) = DisplayVersions(item, currentVersion, currentFullVersion);
            HeadingText.Text = "A new version of Lossless Extract is available!";
            InfoText.Text = _isRenewal
                ? $"Lossless Extract {version} is now available—you have {current}. Would you like to learn more about this update on the web?"
                : $"Lossless Extract {version} is now available—you have {current}. Would you like to download it now?";
            // A null description becomes an empty string, so the notes area is simply left blank.
            MainView.AppendMarkdownInlines(NotesText.Inlines, (item.Description ?? "").Trim());
            ActionButton.Content = _isRenewal ? "Learn More…" : "Install Update";

            // A critical update can't be deferred or skipped.
            if (item.IsCriticalUpdate)
            {
                SkipButton.Visibility = Visibility.Collapsed;
                LaterButton.Visibility = Visibility.Collapsed;
            }

            Closed += OnClosed;
        }

        // When the display versions are the same, tell them apart by their build numbers.
        private static (string version, string current) DisplayVersions(
            AppCastItem item, string currentVersion, string currentFullVersion)
        {
            // Prefers ShortVersion, falls back to Version, and falls back to an empty string if
            // both are missing.
            var itemVersion = string.IsNullOrWhiteSpace(item.ShortVersion) ? item.Version ?? "" : item.ShortVersion;
            // Example: item "2.1" against current "2.0" is returned unchanged, while item "2.1"
            // with Version "2.1.345" against full version "2.1.300" gives "2.1 (build 345)" and
            // "2.1 (build 300)".
            if (itemVersion != currentVersion)
            {
                return (itemVersion, currentVersion);
            }
            return (itemVersion + " (build " + BuildPart(item.Version) + ")",
                    currentVersion + " (build " + BuildPart(currentFullVersion) + ")");
        }

        /// <summary>
        /// Returns the last dot-separated segment, so "2.1.345" gives "345", a string with no dot
        /// comes back whole, and null or empty gives an empty string.
        /// </summary>
        internal static string BuildPart(string fullVersion)
        {
            var parts = (fullVersion ?? "").Split('.');
            return parts[^1];
        }

        private void SetUpChrome()
        {
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(TitleBarArea);
            // If the acrylic backdrop can't be created, the error is ignored and the window keeps
            // its default background.
            try { SystemBackdrop = new DesktopAcrylicBackdrop(); } catch { }

            // Put the standard frame's title back on the title bar, and give it the app's own icon.
            AppWindow.Title = "Software Update";
            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico"));

            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
            if (Microsoft.UI.Windowing.AppWindowTitleBar.IsCustomizationSupported())
            {
                var titleBar = AppWindow.TitleBar;
                titleBar.ButtonBackgroundColor = titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
                titleBar.ButtonForegroundColor = titleBar.ButtonHoverForegroundColor =
                    titleBar.ButtonPressedForegroundColor = Colors.White;
                titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 150, 150, 150);
                titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 60, 60, 60);
                titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 80, 80, 80);
            }

            var owner = App.Current.MainWindow;
            // Falls back to a scale of 1.0 when there is no main window or it has no XamlRoot yet.
            double scale = (owner?.Content as FrameworkElement)?.XamlRoot?.RasterizationScale ?? 1.0;
            // Converts the 640 by 420 logical size into physical pixels, for example 960 by 630 at
            // a scale of 1.5.
            int width = (int)(640 * scale), height = (int)(420 * scale);
            if (owner != null)
            {
                var pos = owner.AppWindow.Position;
                var size = owner.AppWindow.Size;
                // Centers over the main window; an owner at (100,100) sized 1600 by 900 with a 960
                // by 630 window places it at (420,235).
                AppWindow.MoveAndResize(new(pos.X + (size.Width - width) / 2, pos.Y + (size.Height - height) / 2, width, height));
            }
            else
            {
                AppWindow.Resize(new(width, height));
            }
        }

        private async void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // A second press after a finished download installs the file instead of downloading
            // again.
            if (_stage == Stage.Ready && _downloadPath != null)
            {
                await InstallAsync(_downloadPath);
                return;
            }
            // Presses during Downloading, Installing or Failed do nothing.
            if (_stage != Stage.Offer)
            {
                return;
            }
            if (_isRenewal)
            {
                var link = LicenseService.Instance.RenewalUri;
                if (link != null)
                {
                    await Launcher.LaunchUriAsync(link);
                }
                // The window closes even when there is no renewal link to open.
                Close();
                return;
            }

            await StartDownloadAsync();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateService.Instance.SkipVersion(_item);
            Close();
        }

        private async Task StartDownloadAsync()
        {
            // The stage changes before the download starts, so callbacks that arrive during the
            // download pass their Downloading check.
            _stage = Stage.Downloading;
            SkipButton.Visibility = Visibility.Collapsed;
            ActionButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = "Cancel";
            LaterButton.Visibility = Visibility.Visible;
            StatusText.Text = "Downloading update…";
            DownloadProgress.IsIndeterminate = true;
            DownloadProgress.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Visible;

            // Progress and the result come back later through ShowProgress, ShowReadyToInstall or
            // ShowDownloadFailed, not through this await.
            await UpdateService.Instance.BeginDownloadAsync(_item);
        }

        private async Task InstallAsync(string path)
        {
            _stage = Stage.Installing;
            // Disabled while the install runs so a second press can't start another install.
            ActionButton.IsEnabled = false;
            StatusText.Text = "Installing update…";

            bool accepted = await UpdateService.Instance.InstallAsync(_item, path);
            // The user may have closed the window while the install call was awaited.
            if (_closed)
            {
                return;
            }
            // A false result means the service refused the file, and the window reports it as
            // older than the installed version.
            if (!accepted)
            {
                _stage = Stage.Failed;
                StatusText.Text = "This update is older than the version you have. It was not installed.";
                ActionButton.Visibility = Visibility.Collapsed;
                LaterButton.Content = "Close";
                LaterButton.Visibility = Visibility.Visible;
                return;
            }
            // A file that fails its signature check again is reported through ShowDownloadFailed,
            // queued on the dispatcher: yielding lets that land first, and the window goes back to
            // Ready only if nothing failed.
            await Task.Yield();
            if (_closed || _stage != Stage.Installing)
            {
                return;
            }
            _stage = Stage.Ready;
            StatusText.Text = "Ready to Install";
            ActionButton.IsEnabled = true;
        }

        internal void ShowProgress(int percent)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Late progress is dropped once the stage has moved on, and the first real
                // percentage switches the bar out of indeterminate mode.
                if (_closed || _stage != Stage.Downloading) return;
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = percent;
            });
        }

        internal void ShowReadyToInstall(string path)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Only a running download can become Ready, so a completion that arrives after a
                // failure or cancel is ignored.
                if (_closed || _stage != Stage.Downloading) return;
                _stage = Stage.Ready;
                _downloadPath = path;
                StatusText.Text = "Ready to Install";
                DownloadProgress.Visibility = Visibility.Collapsed;
                LaterButton.Visibility = Visibility.Collapsed;
                // The next press of this button goes down the Ready branch of ActionButton_Click
                // into InstallAsync.
                ActionButton.Content = "Install and Relaunch";
                ActionButton.Visibility = Visibility.Visible;
                ActionButton.IsEnabled = true;
            });
        }

        internal void ShowDownloadFailed(bool signatureInvalid)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Accepting the Installing stage is what lets a failed signature recheck during an
                // install override InstallAsync's return to Ready.
                if (_closed || _stage is not (Stage.Downloading or Stage.Installing)) return;
                _stage = Stage.Failed;
                ActionButton.Visibility = Visibility.Collapsed;
                StatusText.Text = signatureInvalid
                    ? "The update is improperly signed and could not be validated. Please try again later or contact the app developer."
                    : "An error occurred while downloading the update. Please try again later.";
                DownloadProgress.Visibility = Visibility.Collapsed;
                LaterButton.Content = "Close";
                LaterButton.Visibility = Visibility.Visible;
            });
        }

        // Closing the window while a download is running cancels the download.
        private void OnClosed(object sender, WindowEventArgs args)
        {
            _closed = true;
            // Only a running download is cancelled; closing during the offer or after Ready leaves
            // the service alone.
            if (_stage == Stage.Downloading)
            {
                UpdateService.Instance.CancelDownload();
            }
        }
    }
}
