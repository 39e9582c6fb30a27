using System.Runtime.InteropServices.WindowsRuntime;
using LosslessExtract.Core.Services.Identification;
using Microsoft.UI.Dispatching;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace LosslessExtract.Services;

/// <summary>
/// Reads a disc case's barcode with a webcam: lists the cameras (and follows them being plugged in
/// or out), streams the chosen camera's frames for a preview, and decodes frames until a barcode
/// is read. Every event is raised on the dispatcher queue given at construction.
/// </summary>
public sealed class BarcodeScanService : IDisposable
{
    public sealed record CameraInfo(string Id, string Name);

    private readonly DispatcherQueue _dispatcher;
    private readonly List<CameraInfo> _cameras = new();
    private DeviceWatcher? _watcher;
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    // One camera switch at a time; a later SelectAsync waits for the earlier one to finish.
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    // Set while a frame is being decoded, so frames arriving meanwhile are shown but not decoded.
    private int _decoding;
    private bool _codeRead;
    private bool _disposed;

    public BarcodeScanService(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public event Action? CamerasChanged;
    /// <summary>A preview frame in BGRA8; the receiver owns and disposes it.</summary>
    public event Action<SoftwareBitmap>? PreviewFrame;
    /// <summary>The current camera is about to stop (a switch or a failure).</summary>
    public event Action? PreviewClosing;
    /// <summary>The digits of the barcode read; raised once per scanner.</summary>
    public event Action<string>? CodeRead;
    public event Action<string>? Failed;

    public IReadOnlyList<CameraInfo> Cameras => _cameras;
    public string? SelectedId { get; private set; }

    /// <summary>Starts following the video capture devices; the first one found is opened.</summary>
    public void Start()
    {
        _watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
        _watcher.Added += (watcher, info) => Post(() =>
        {
            if (_cameras.All(c => c.Id != info.Id))
            {
                _cameras.Add(new CameraInfo(info.Id, info.Name));
                CamerasChanged?.Invoke();
            }
            if (SelectedId is null)
            {
                _ = SelectAsync(info.Id);
            }
        });
        _watcher.Removed += (watcher, update) => Post(() =>
        {
            _cameras.RemoveAll(c => c.Id == update.Id);
            CamerasChanged?.Invoke();
            if (update.Id == SelectedId)
            {
                // The camera in use was unplugged: move to another one, or report none is left.
                SelectedId = null;
                if (_cameras.FirstOrDefault() is { } next)
                {
                    _ = SelectAsync(next.Id);
                }
                else
                {
                    _ = StopCaptureAsync();
                    Failed?.Invoke("The camera was disconnected.");
                }
            }
        });
        _watcher.EnumerationCompleted += (_, _) => Post(() =>
        {
            if (_cameras.Count == 0)
            {
                Failed?.Invoke("No camera found. Connect a webcam, or use your phone as a webcam.");
            }
        });
        _watcher.Start();
    }

    /// <summary>Switches the preview and decoding to the camera with this id.</summary>
    public async Task SelectAsync(string id)
    {
        await _switchGate.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }
            SelectedId = id;
            CamerasChanged?.Invoke();
            await StopCaptureAsync();

            var capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = id,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                // Shared access lets a camera another app is using still be read; CPU memory gives
                // SoftwareBitmaps the decoder can read.
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                ?? throw new InvalidOperationException("This camera gives no colour picture.");
            var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            reader.FrameArrived += Reader_FrameArrived;
            _capture = capture;
            _reader = reader;
            if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success)
            {
                throw new InvalidOperationException("The camera could not be started. It may be in use by another app.");
            }
        }
        catch (Exception ex)
        {
            await StopCaptureAsync();
            Post(() => Failed?.Invoke(ex is UnauthorizedAccessException
                ? "Camera access is turned off. Allow it in Windows Settings › Privacy & security › Camera."
                : ex.Message));
        }
        finally
        {
            _switchGate.Release();
        }
    }

    private void Reader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        using var frame = sender.TryAcquireLatestFrame();
        var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap is null || _codeRead)
        {
            return;
        }
        // The frame belongs to the reader, so the preview and the decoder each get their own copy.
        var preview = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        if (!_dispatcher.TryEnqueue(() => { if (PreviewFrame is { } handler) handler(preview); else preview.Dispose(); }))
        {
            preview.Dispose();
        }

        if (Interlocked.Exchange(ref _decoding, 1) == 1)
        {
            return;
        }
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var pixels = new byte[width * height * 4];
        using (var bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8))
        {
            bgra.CopyToBuffer(pixels.AsBuffer());
        }
        _ = Task.Run(() =>
        {
            try
            {
                if (BarcodeDecoder.Decode(pixels, width, height) is { } digits && !_codeRead)
                {
                    _codeRead = true;
                    Post(() => CodeRead?.Invoke(digits));
                }
            }
            finally
            {
                Volatile.Write(ref _decoding, 0);
            }
        });
    }

    private async Task StopCaptureAsync()
    {
        if (_reader is null && _capture is null)
        {
            return;
        }
        Post(() => PreviewClosing?.Invoke());
        var reader = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;
        if (reader is not null)
        {
            reader.FrameArrived -= Reader_FrameArrived;
            await reader.StopAsync();
            reader.Dispose();
        }
        capture?.Dispose();
    }

    private void Post(Action action)
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!_disposed)
            {
                action();
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_watcher is { Status: DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted })
        {
            _watcher.Stop();
        }
        _ = StopCaptureAsync();
    }
}
