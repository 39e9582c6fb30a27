using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using LosslessExtract.ViewModels;
using LosslessExtract.Core.Services.Community;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Network;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Services.Shared;
using LosslessExtract.Disc.Backup;
using LosslessExtract.Disc.Media;
using LosslessExtract.Disc.Optical;
using LosslessExtract.Disc.Ripping;
using LosslessExtract.Services;

namespace LosslessExtract
{
    public partial class App : Application
    {
        private Microsoft.UI.Xaml.Window? _mainWindow;

        // Pre-show window cloaking.
        // The window is shown cloaked, the first two XAML render frames are allowed
        // to fully settle behind the cloak, then the window is uncloaked - so the
        // user never sees raw, unstyled XAML.
        private const uint DWMWA_CLOAK = 13;
        private int _renderTicks;
        private nint _mainWindowHwnd;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, uint attr, ref int value, int size);

        public static App Current => (App)Application.Current;
        public Microsoft.UI.Xaml.Window? MainWindow => _mainWindow;
        public IServiceProvider Services { get; }

        public App()
        {
            // The app user model id is set before notification activation is registered and before
            // any window exists.
            AppUserModel.SetAppId("com.losslessextract.app");
            LosslessExtract.Services.NotificationService.RegisterActivationHandler();
            this.InitializeComponent();

            // Services are built before OnLaunched, so GetService can be used from anything
            // created during launch.
            this.Services = ConfigureServices();

            // Register unhandled exception handler
            this.UnhandledException += App_UnhandledException;
        }

        private static IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();

            // Core services
            services.AddSingleton<LosslessExtract.Core.Services.Core.FFmpegService>();
            services.AddSingleton<LosslessExtract.Core.Services.Core.PlaybackService>();
            services.AddSingleton<LosslessExtract.Core.Services.Preview.VideoPreviewService>();
            services.AddSingleton<MusicBrainzService>();
            services.AddSingleton<DiscogsService>();
            services.AddSingleton<AppleMusicService>();
            services.AddHttpClient();
            services.AddSingleton<MKVExtractor>();
            services.AddSingleton<SACDExtractor>();
            services.AddSingleton<DVDAudioExtractor>();
            services.AddSingleton<DVDVideoExtractor>();
            services.AddSingleton<DVDALPCMExtractor>();
            services.AddSingleton<BlurayExtractor>();
            services.AddSingleton<CDExtractor>();

            // Disc services
            services.AddSingleton<VIDEOTSBackupService>();
            services.AddSingleton<DVDAudioBackupService>();
            services.AddSingleton<BDMVBackupService>();
            services.AddSingleton<AACSService>();
            services.AddSingleton<DiscAnalyzer>();
            services.AddSingleton<IsoMountService>();
            services.AddSingleton<ICdRawDeviceFactory, SptiCdRawDeviceFactory>();
            services.AddSingleton<CDReadingService>(sp =>
            {
                var musicBrainz = sp.GetRequiredService<MusicBrainzService>();
                // Use the correct FFmpeg build for this machine's architecture instead of
                // blindly bundling x64 (which silently fails to launch on ARM64 Windows).
                var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
                {
                    System.Runtime.InteropServices.Architecture.X64 => "x64",
                    System.Runtime.InteropServices.Architecture.X86 => "x86",
                    System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
                    _ => "x64",
                };
                // For example, on ARM64 this resolves to the app folder plus
                // libs\ffmpeg\arm64\ffmpeg.exe.
                var libsPath = System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    "libs", "ffmpeg", arch, "ffmpeg.exe");
                var cdRawDevices = sp.GetRequiredService<ICdRawDeviceFactory>();
                return new CDReadingService(musicBrainz, libsPath, cdRawDevices);
            });
            services.AddSingleton<TagService>(sp =>
            {
                // TagService gets its own HttpClient built here, not one from the factory
                // registered by AddHttpClient.
                var httpClient = new System.Net.Http.HttpClient();
                var musicBrainz = sp.GetRequiredService<MusicBrainzService>();
                var discogs = sp.GetRequiredService<DiscogsService>();
                var appleMusic = sp.GetRequiredService<AppleMusicService>();
                return new TagService(httpClient, musicBrainz, discogs, appleMusic);
            });
            services.AddSingleton<AcoustIDService>();
            services.AddSingleton<USBManager>();
            services.AddSingleton<AutoScriptDownloadService>();
            services.AddSingleton<ICommunityCredentials, CommunityCredentialProvider>();
            // As with TagService, this instance gets a HttpClient of its own instead of one from
            // the factory.
            services.AddSingleton<CommunityMetadataService>(sp =>
            {
                var httpClient = new System.Net.Http.HttpClient();
                return new CommunityMetadataService(httpClient);
            });

            // ViewModels
            services.AddSingleton<MainViewModel>();
            services.AddTransient<SettingsViewModel>();

            return services.BuildServiceProvider();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // Skip(1) drops the executable path; only existing files ending in .log of any case
            // are kept, so an empty list means no dialog opens.
            var ripLogArgs = Environment.GetCommandLineArgs().Skip(1)
                .Where(a => System.IO.Path.GetExtension(a).Equals(".log", StringComparison.OrdinalIgnoreCase)
                            && System.IO.File.Exists(a))
                .ToList();

            // The main window is cloaked via DWM so the user never sees raw, unstyled
            // XAML while its tree settles. We wait for the content to load, then a few
            // render frames (so styling/animations paint behind the cloak) before
            // uncloaking.
            var window = new MainWindow();
            _mainWindow = window;

            // When the root is already loaded, Loaded would never fire, so this branch activates
            // directly with no cloak and no render-tick hook.
            if (window.Content is Microsoft.UI.Xaml.FrameworkElement rootElement && !rootElement.IsLoaded)
            {
                rootElement.Loaded += (_, _) =>
                {
                    // The HWND is only read after Loaded, which is also when OnRenderTick starts
                    // reading _mainWindowHwnd, so the field is set before it is used.
                    _mainWindowHwnd = WindowNative.GetWindowHandle(window);
                    // Cloaking before Activate means the window is never drawn uncloaked before
                    // its first render ticks.
                    SetCloak(_mainWindowHwnd, true);
                    CompositionTarget.Rendering += OnRenderTick;

                    window.Activate();

                    if (ripLogArgs.Count > 0)
                    {
                        // Dialogs are queued rather than awaited here so they open after
                        // activation; the loop awaits each one, so several logs open one after
                        // another.
                        window.DispatcherQueue.TryEnqueue(async () =>
                        {
                            foreach (var logPath in ripLogArgs)
                                await LosslessExtract.Views.VerifyRipLogDialog.ShowForFileAsync(logPath);
                        });
                    }
                };
            }
            else
            {
                window.Activate();

                if (ripLogArgs.Count > 0)
                    window.DispatcherQueue.TryEnqueue(async () =>
                    {
                        foreach (var logPath in ripLogArgs)
                            await LosslessExtract.Views.VerifyRipLogDialog.ShowForFileAsync(logPath);
                    });
            }

            // Give the license check a moment before it initializes.
            Task.Delay(100).ContinueWith(_ => _mainWindow.DispatcherQueue.TryEnqueue(() =>
                LicenseService.Instance.Initialize()));

            // Start the update service once the main window is up, then run the
            // automatic update check after a short delay.
            _mainWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                var updates = LosslessExtract.Services.UpdateService.Instance;
                updates.Start();
                await Task.Delay(5000);
                await updates.AutoCheckAsync();
            });
        }

        private static void SetCloak(nint hwnd, bool cloak)
        {
            int value = cloak ? 1 : 0;
            // DWMWA_CLOAK takes a 4-byte boolean, so 1 cloaks, 0 uncloaks, and the size passed is
            // sizeof(int).
            DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref value, sizeof(int));
        }

        private void OnRenderTick(object? sender, object e)
        {
            _renderTicks++;
            // Skip the first tick (cloak may not be applied yet) and let the second
            // render pass settle behind the cloak before revealing the window.
            if (_renderTicks >= 2)
            {
                // Unsubscribing here makes the reveal happen once; later frames leave _renderTicks
                // and the cloak alone.
                CompositionTarget.Rendering -= OnRenderTick;
                SetCloak(_mainWindowHwnd, false);
            }
        }

        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // Marking every unhandled exception as handled keeps the process running after any
            // error that reaches this handler; the error is reported in the log.
            e.Handled = true; // Prevent default crash behavior
            Services.GetService<MainViewModel>()?.AppendLog($"❌ Unexpected error: {e.Message}\n");
        }

        /// <summary>
        /// Unlike GetService on the provider, this throws InvalidOperationException when T is not
        /// registered instead of returning null.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            var service = Current.Services.GetService<T>();
            if (service == null)
            {
                throw new InvalidOperationException($"Service {typeof(T).Name} not registered.");
            }
            return service;
        }
    }
}
