/*
 * Runs app updates through NetSparkleUpdater as a lazily created singleton. Start must be called
 * once on a thread with a DispatcherQueue. It builds the updater with a verifier that rejects
 * downloads without a valid signature, routes download events to the single update window, and
 * starts an hourly timer that calls AutoCheckAsync. Automatic and manual checks both go through
 * CheckAsync, which runs one check at a time. Both open the update window for the first available
 * update. Before the updater exits to install, the main window can veto the quit, and then
 * everything is closed.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NetSparkleUpdater;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.Enums;
using LosslessExtract.Core.Services;
using LosslessExtract.Views;

namespace LosslessExtract.Services;

public class UpdateService
{
    #region Fields and Properties

    private static UpdateService? _instance;
    /// <summary>
    /// Read on every access, so a changed setting takes effect at the next check.
    /// </summary>
    private static string AppCastUrl => SettingsManager.Instance.UpdateAppCastUrl;
    private const string PublicEdKey = "XK1vOua45ejTTXbUnksfCrTrHibg/b5zigu3S+VTcEI=";
    /// <summary>
    /// The installer is always saved under the fixed DownloadFileName in this folder.
    /// BeginDownloadAsync deletes any earlier copy at that path first.
    /// </summary>
    private static readonly string DownloadFolder = Path.GetTempPath();
    /// <summary>
    /// The timer fires hourly, but a check only runs once a day has passed since the last
    /// successful one.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    private const string InstallerArguments = "/SILENT /SP- /NORESTART";
    private const string DownloadFileName = "LExt-Setup.exe";

    private SparkleUpdater? _sparkle;
    private DispatcherQueueTimer? _timer;
    private UpdateWindow? _window;
    /// <summary>
    /// Holds the check that is running, so other callers can wait for it instead of starting a
    /// second one.
    /// </summary>
    private Task<UpdateInfo?>? _inFlight;

    public static UpdateService Instance => _instance ??= new UpdateService();

    public bool IsAutoCheckEnabled
    {
        get => SettingsManager.Instance.UpdateAutoCheckEnabled;
        set => SettingsManager.Instance.UpdateAutoCheckEnabled = value;
    }

    private UpdateService()
    {
    }

    public string GetCurrentVersion()
    {
        Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    #endregion

    #region Update Service

    /// <summary>
    /// Calling it again after the first successful call does nothing. GetForCurrentThread returns
    /// null on a thread without a DispatcherQueue, so the first call must come from the UI thread.
    /// </summary>
    public void Start()
    {
        if (_sparkle != null)
        {
            return;
        }

        // With no UIFactory, the updater shows nothing itself, and the handlers below drive
        // _window instead. CheckServerFileName set to false keeps the fixed file name. The "start"
        // prefix passes an empty window title, so cmd does not take the quoted executable path as
        // the title.
        _sparkle = new SparkleUpdater(AppCastUrl, new RequiredSignatureVerifier(PublicEdKey))
        {
            UIFactory = null,
            LogWriter = null,
            Configuration = new NetSparkleUpdater.Configurations.RegistryConfiguration(new AppVersionAccessor()),
            TmpDownloadFilePath = DownloadFolder,
            TmpDownloadFileNameWithExtension = DownloadFileName,
            CheckServerFileName = false,
            CustomInstallerArguments = InstallerArguments,
            RelaunchAfterUpdate = true,
            RelaunchAfterUpdateCommandPrefix = "start \"\" ",
            RestartExecutableName = Environment.ProcessPath ?? ""
        };

        _sparkle.AppCastHelper.FilterOutItemsWithNoDownloadLink = false;
        // Every handler uses _window?., so events that arrive after the window has closed are
        // dropped.
        _sparkle.DownloadMadeProgress += (_, _, args) => _window?.ShowProgress(args.ProgressPercentage);
        _sparkle.DownloadFinished += (_, path) => _window?.ShowReadyToInstall(path);
        // A corrupt download is reported as an invalid signature, unlike a download error.
        _sparkle.DownloadedFileIsCorrupt += (_, _) => _window?.ShowDownloadFailed(signatureInvalid: true);
        _sparkle.DownloadHadError += (_, _, _) => _window?.ShowDownloadFailed(signatureInvalid: false);
        _sparkle.PreparingToExitAsync += OnPreparingToExitAsync;
        _sparkle.CloseApplicationAsync += OnCloseApplicationAsync;

        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromHours(1);
        _timer.Tick += async (_, _) => await AutoCheckAsync();
        _timer.Start();
    }

    public async Task AutoCheckAsync()
    {
        // Skips the check while a window is open, so the window being shown is not replaced.
        if (!IsAutoCheckEnabled || _window != null)
        {
            return;
        }

        DateTime? lastCheck = SettingsManager.Instance.LastUpdateCheck;
        // For example, a last check 20 hours ago is under the 24-hour interval, so nothing runs.
        if (lastCheck.HasValue && DateTime.UtcNow - lastCheck.Value < CheckInterval)
        {
            return;
        }

        UpdateInfo? info = await CheckAsync(ignoreSkippedVersions: false);
        // A failed check does not record a time, so the next hourly tick tries again.
        if (info is null)
        {
            return;
        }

        // The time is recorded after any successful check, whether or not an update was found.
        SettingsManager.Instance.LastUpdateCheck = DateTime.UtcNow;
        if (info.Status == UpdateStatus.UpdateAvailable)
        {
            ShowUpdateWindow(info.Updates[0]);
        }
    }

    public async Task CheckForUpdatesAsync(XamlRoot? xamlRoot)
    {
        // With a window already open, a manual check only brings it to the front.
        if (_window != null)
        {
            _window.Activate();
            return;
        }

        // Passing true means a manual check also offers versions the user chose to skip.
        UpdateInfo? info = await CheckAsync(ignoreSkippedVersions: true);

        if (info is null)
        {
            await ShowMessageAsync(xamlRoot, "Update Check Failed", "Could not check for updates.\n\nPlease check your internet connection and try again.");
            return;
        }

        SettingsManager.Instance.LastUpdateCheck = DateTime.UtcNow;
        if (info.Status == UpdateStatus.UpdateAvailable)
        {
            ShowUpdateWindow(info.Updates[0]);
        }
        else
        {
            await ShowMessageAsync(xamlRoot, "You're Up to Date", $"You have the latest version of Lossless Extract (version {GetCurrentVersion()}).");
        }
    }

    internal void SkipVersion(AppCastItem item)
    {
        // A null item version is stored as an empty string.
        _sparkle?.Configuration.SetVersionToSkip(item.Version ?? "");
    }

    /// <summary>
    /// The four-part version, for example 2.3.1.0. InstallAsync compares installers against it, and
    /// the updater receives it as the app version.
    /// </summary>
    public static string FullVersion => (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0)).ToString(4);

    internal async Task BeginDownloadAsync(AppCastItem item)
    {
        if (_sparkle == null)
        {
            return;
        }

        string stale = Path.Combine(DownloadFolder, DownloadFileName);
        try
        {
            // File.Delete does not throw when the file is missing. A locked or protected file ends
            // the attempt with a download failure instead of a download.
            File.Delete(stale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _window?.ShowDownloadFailed(signatureInvalid: false);
            return;
        }

        await _sparkle.InitAndBeginDownload(item);
    }

    /// <summary>
    /// Aborts the download in progress.
    /// </summary>
    internal void CancelDownload()
    {
        _sparkle?.CancelFileDownload();
    }

    internal async Task<bool> InstallAsync(AppCastItem item, string path)
    {
        if (File.Exists(path) && IsOlderThanThisApp(path))
        {
            return false;
        }

        if (_sparkle != null)
        {
            await _sparkle.InstallUpdate(item, path);
        }

        return true;
    }

    private static bool IsOlderThanThisApp(string installerPath)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(installerPath);
        Version installer = new(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        return installer < Version.Parse(FullVersion);
    }

    private async Task<UpdateInfo?> CheckAsync(bool ignoreSkippedVersions)
    {
        // The periodic timer and a manual check can overlap; run one check at a time.
        while (_inFlight != null)
        {
            await _inFlight;
        }

        _inFlight = RunCheckAsync(ignoreSkippedVersions);
        try
        {
            return await _inFlight;
        }
        finally
        {
            // Cleared in finally, so a check that throws cannot block later ones.
            _inFlight = null;
        }
    }

    private async Task<UpdateInfo?> RunCheckAsync(bool ignoreSkippedVersions)
    {
        if (_sparkle == null)
        {
            return null;
        }

        try
        {
            string url = AppCastUrl;
            string serial = LicenseService.Instance.StoredSerial;
            if (!string.IsNullOrEmpty(serial))
            {
                // The serial is escaped and joined with "&", which relies on the configured URL
                // already having a query string.
                url = url + "&serial=" + Uri.EscapeDataString(serial);
            }

            // Reassigned before every check, so a changed setting or serial is picked up.
            _sparkle.AppCastUrl = url;
            UpdateInfo info = await _sparkle.CheckForUpdatesQuietly(ignoreSkippedVersions);
            // CouldNotDetermine is turned into null, so callers treat it the same as an exception,
            // as a failed check.
            return info.Status == UpdateStatus.CouldNotDetermine ? null : info;
        }
        catch
        {
            return null;
        }
    }

    private void ShowUpdateWindow(AppCastItem item)
    {
        if (_window != null)
        {
            _window.Activate();
            return;
        }

        UpdateWindow window = new(item, GetCurrentVersion(), FullVersion);
        // Clears the field only if it still points at this window, so a newer window is not lost.
        window.Closed += (_, _) =>
        {
            if (_window == window)
            {
                _window = null;
            }
        };

        _window = window;
        window.Activate();
    }

    private async Task OnPreparingToExitAsync(object sender, CancelEventArgs e)
    {
        // The exit is cancelled only when the main window is a MainWindow and the user declines to
        // quit.
        bool cancel = App.Current.MainWindow is MainWindow main && !await main.ConfirmQuitAsync();
        if (cancel)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Runs after the quit was confirmed in OnPreparingToExitAsync, so the main window closes
    /// without asking again.
    /// </summary>
    private Task OnCloseApplicationAsync()
    {
        _timer?.Stop();
        _window?.Close();
        (App.Current.MainWindow as MainWindow)?.CloseWithoutAsking();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts an update only when there is a signature to verify and it checks
    /// out against the public key compiled into the application.
    /// </summary>
    private sealed class RequiredSignatureVerifier : ISignatureVerifier
    {
        private readonly Ed25519Checker _checker;

        public RequiredSignatureVerifier(string publicKey)
        {
            _checker = new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, publicKey);
        }

        public SecurityMode SecurityMode
        {
            get => SecurityMode.OnlyVerifySoftwareDownloads;
            // The setter ignores assignments, so the updater cannot change the mode.
            set { }
        }

        public bool HasValidKeyInformation() => _checker.HasValidKeyInformation();

        public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
            => Required(signature, () => _checker.VerifySignature(signature, dataToVerify));

        public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
            => Required(signature, () => _checker.VerifySignatureOfFile(signature, binaryPath));

        public ValidationResult VerifySignatureOfString(string signature, string data)
            => Required(signature, () => _checker.VerifySignatureOfString(signature, data));

        private ValidationResult Required(string signature, Func<ValidationResult> verify)
        {
            // A missing signature or an unusable key is rejected outright, whatever the checker's
            // mode would allow.
            if (string.IsNullOrWhiteSpace(signature) || !_checker.HasValidKeyInformation())
            {
                return ValidationResult.Invalid;
            }

            try
            {
                // Any result other than Valid, such as one that was not checked, becomes Invalid,
                // as does any exception.
                return verify() == ValidationResult.Valid ? ValidationResult.Valid : ValidationResult.Invalid;
            }
            catch
            {
                return ValidationResult.Invalid;
            }
        }
    }

    /// <summary>
    /// Reports compiled application metadata to NetSparkleUpdater.
    /// </summary>
    private sealed class AppVersionAccessor : IAssemblyAccessor
    {
        public string AssemblyCompany => "Lossless Extract";
        public string AssemblyCopyright => "";
        public string AssemblyDescription => "";
        public string AssemblyTitle => "Lossless Extract";
        public string AssemblyProduct => "Lossless Extract";
        public string AssemblyVersion => FullVersion;
    }

    private static async Task ShowMessageAsync(XamlRoot? xamlRoot, string title, string message)
    {
        // Without a XamlRoot the dialog cannot be shown, so the message is skipped silently.
        if (xamlRoot == null)
        {
            return;
        }

        ContentDialog dialog = new()
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = xamlRoot
        };

        _ = await dialog.ShowAsync();
    }

    #endregion
}
