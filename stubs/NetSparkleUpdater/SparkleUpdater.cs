// Stands in for NetSparkleUpdater's SparkleUpdater (not served): fetches the appcast, downloads an
// update, verifies its Ed25519 signature, and runs the installer after the app has exited.
using System.ComponentModel;
using System.Diagnostics;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        private readonly ISignatureVerifier _verifier;
        private readonly HttpClient _http;
        private CancellationTokenSource? _downloadCancel;

        /// <param name="handler">Carries the HTTP requests; the default handler when null.</param>
        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier, HttpMessageHandler? handler = null)
        {
            AppCastUrl = appcastUrl;
            _verifier = signatureVerifier;
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
        }

        public string AppCastUrl { get; set; }
        /// <summary>No built-in UI is offered; the app shows its own window.</summary>
        public object? UIFactory { get; set; }
        /// <summary>No log is written.</summary>
        public object? LogWriter { get; set; }
        public Configuration? Configuration { get; set; }
        public AppCastHelper AppCastHelper { get; } = new();
        public string TmpDownloadFilePath { get; set; } = Path.GetTempPath();
        /// <summary>File name of the download; when empty, the last segment of the download URL.</summary>
        public string TmpDownloadFileNameWithExtension { get; set; } = "";
        /// <summary>Kept for callers; the name is always taken from TmpDownloadFileNameWithExtension or the URL.</summary>
        public bool CheckServerFileName { get; set; }
        public string CustomInstallerArguments { get; set; } = "";
        public bool RelaunchAfterUpdate { get; set; }
        public string RelaunchAfterUpdateCommandPrefix { get; set; } = "";
        public string RestartExecutableName { get; set; } = "";

        public event DownloadProgressEvent? DownloadMadeProgress;
        public event DownloadEvent? DownloadFinished;
        /// <summary>The download's signature did not verify; the file has been deleted.</summary>
        public event DownloadEvent? DownloadedFileIsCorrupt;
        public event DownloadErrorEvent? DownloadHadError;
        /// <summary>Raised before the installer runs; setting Cancel stops the install.</summary>
        public event CancelEventHandlerAsync? PreparingToExitAsync;
        /// <summary>Raised once the installer is started; the app is expected to close.</summary>
        public event CloseApplicationHandlerAsync? CloseApplicationAsync;

        public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
        {
            List<AppCastItem> items;
            try
            {
                items = AppCastHelper.Parse(await _http.GetStringAsync(AppCastUrl));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
            {
                return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
            }

            string installed = Configuration?.InstalledVersion ?? "0.0.0.0";
            string skipped = ignoreSkippedVersions ? "" : Configuration?.LastVersionSkipped ?? "";
            List<AppCastItem> updates = AppCastHelper.GetAvailableUpdates(items, installed, skipped);
            return new UpdateInfo(updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, updates);
        }

        public async Task InitAndBeginDownload(AppCastItem item)
        {
            CancelFileDownload();
            var cancel = new CancellationTokenSource();
            _downloadCancel = cancel;
            string path = DownloadPath(item);
            try
            {
                using (HttpResponseMessage response = await _http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    await using Stream source = await response.Content.ReadAsStreamAsync(cancel.Token);
                    await using FileStream target = File.Create(path);
                    var buffer = new byte[81920];
                    long received = 0;
                    int lastPercent = -1, read;
                    while ((read = await source.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
                        received += read;
                        // Reported only when the whole percentage changes, so the UI is not flooded.
                        int percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
                        if (total > 0 && percent != lastPercent)
                        {
                            lastPercent = percent;
                            DownloadMadeProgress?.Invoke(this, item, new ItemDownloadProgressEventArgs(percent));
                        }
                    }
                }

                if (_verifier.VerifySignatureOfFile(item.DownloadSignature ?? "", path) != ValidationResult.Valid)
                {
                    File.Delete(path);
                    DownloadedFileIsCorrupt?.Invoke(item, path);
                    return;
                }
                DownloadFinished?.Invoke(item, path);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // A cancelled download leaves no partial file behind.
                TryDelete(path);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                TryDelete(path);
                DownloadHadError?.Invoke(item, path, ex);
            }
            finally
            {
                if (_downloadCancel == cancel)
                {
                    _downloadCancel = null;
                }
                cancel.Dispose();
            }
        }

        public void CancelFileDownload()
        {
            _downloadCancel?.Cancel();
        }

        /// <summary>
        /// Checks the installer's signature again, lets the app refuse to exit, then starts a script
        /// that waits for this process to end, runs the installer and, if asked, relaunches the app.
        /// </summary>
        public async Task InstallUpdate(AppCastItem item, string installerPath)
        {
            if (!File.Exists(installerPath) || _verifier.VerifySignatureOfFile(item.DownloadSignature ?? "", installerPath) != ValidationResult.Valid)
            {
                DownloadedFileIsCorrupt?.Invoke(item, installerPath);
                return;
            }

            var exiting = new CancelEventArgs();
            if (PreparingToExitAsync != null)
            {
                foreach (CancelEventHandlerAsync handler in PreparingToExitAsync.GetInvocationList().Cast<CancelEventHandlerAsync>())
                {
                    await handler(this, exiting);
                }
            }
            if (exiting.Cancel)
            {
                return;
            }

            string script = Path.Combine(TmpDownloadFilePath, "update-" + Guid.NewGuid().ToString("N") + ".cmd");
            int pid = Environment.ProcessId;
            var lines = new List<string>
            {
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                $"\"{installerPath}\" {CustomInstallerArguments}",
            };
            // A relaunch here needs RestartExecutableName to be set, whereas NetSparkleUpdater
            // falls back to the running program's name when it is empty.
            if (RelaunchAfterUpdate && RestartExecutableName.Length > 0)
            {
                lines.Add($"{RelaunchAfterUpdateCommandPrefix}\"{RestartExecutableName}\"");
            }
            lines.Add("del \"%~f0\"");
            await File.WriteAllLinesAsync(script, lines);

            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (CloseApplicationAsync != null)
            {
                foreach (CloseApplicationHandlerAsync handler in CloseApplicationAsync.GetInvocationList().Cast<CloseApplicationHandlerAsync>())
                {
                    await handler();
                }
            }
        }

        private string DownloadPath(AppCastItem item)
        {
            string name = TmpDownloadFileNameWithExtension;
            if (string.IsNullOrEmpty(name))
            {
                name = Path.GetFileName(new Uri(item.DownloadLink ?? "").LocalPath);
            }
            return Path.Combine(TmpDownloadFilePath, name);
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

namespace NetSparkleUpdater.Events
{
    public delegate void DownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);
    public delegate void DownloadEvent(AppCastItem item, string path);
    public delegate void DownloadErrorEvent(AppCastItem item, string path, Exception exception);
    public delegate Task CancelEventHandlerAsync(object sender, CancelEventArgs e);
    public delegate Task CloseApplicationHandlerAsync();

    public class ItemDownloadProgressEventArgs : EventArgs
    {
        public ItemDownloadProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }
    }
}
