/*
 * Starts one mpv process with an IPC server whose name is built from this process's id and a
 * counter, then polls until a named pipe or unix socket connection succeeds and wraps that
 * connection in a session. Once the caller has subscribed to the events and called RunAsync, a
 * background loop reads mpv's JSON lines. It turns time-pos and pause property changes into
 * TimeChanged and PauseChanged, and records whether end-file gave the reason "eof". When the
 * connection closes, the loop raises Ended unless Dispose has already run. SendAsync serialises
 * writes through a one-slot semaphore, and Dispose kills mpv, closes the connection and removes
 * the socket file.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LosslessExtract.Core.Services.Core;

/// <summary>
/// One mpv process playing one thing, driven through its JSON IPC (--input-ipc-server: a named pipe on Windows, a
/// unix socket elsewhere). Reports the observed playback time and pause state, and how the file ended.
/// </summary>
internal sealed class MpvSession : IDisposable
{
    /// <summary>
    /// Shared by every session in the process and incremented atomically, so sessions started at
    /// the same moment still get different pipe or socket names.
    /// </summary>
    private static int _counter;
    private readonly Process _process;
    private readonly Stream _ipc;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly string? _socketPath;
    /// <summary>
    /// 0 until Dispose runs, then 1; Interlocked makes Dispose's work happen once, and the read
    /// loop checks it before raising Ended.
    /// </summary>
    private int _disposed;

    public event Action<double>? TimeChanged;
    public event Action<bool>? PauseChanged;

    /// <summary>The file ended: true when it played to its end (or to --end), false when stopped or failed.</summary>
    public event Action<bool>? Ended;

    private MpvSession(Process process, Stream ipc, string? socketPath)
    {
        _process = process;
        _ipc = ipc;
        _socketPath = socketPath;
    }

    public static async Task<MpvSession> StartAsync(string mpvPath, IEnumerable<string> arguments, CancellationToken ct = default)
    {
        // For example, the third session of process 4120 is named "losslessextract-mpv-4120-3".
        var name = $"losslessextract-mpv-{Environment.ProcessId}-{Interlocked.Increment(ref _counter)}";
        var socketPath = OperatingSystem.IsWindows() ? null : Path.Combine(Path.GetTempPath(), name + ".sock");
        var psi = new ProcessStartInfo(mpvPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in new[] { "--no-config", "--no-terminal", "--idle=no", "--force-window=no",
                     "--input-ipc-server=" + (socketPath ?? $@"\\.\pipe\{name}") }.Concat(arguments))
            psi.ArgumentList.Add(a);

        var process = Process.Start(psi) ?? throw new InvalidOperationException("mpv did not start");
        // Both redirected outputs are drained in the background so a full pipe buffer cannot stall
        // mpv; what they read is discarded.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        try
        {
            // mpv creates the pipe or socket shortly after start; keep trying until it does or exits.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Each pass tries to connect, then checks whether mpv has exited and the 10-second
            // deadline, then waits 30 ms; on Windows each pipe attempt also waits up to 50 ms.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var ipc = await TryConnectAsync(name, socketPath, ct);
                if (ipc != null)
                {
                    return new MpvSession(process, ipc, socketPath);
                }
                if (process.HasExited)
                    throw new InvalidOperationException($"mpv exited with code {process.ExitCode} before it could be driven");
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("mpv's IPC server did not come up");
                await Task.Delay(30, ct);
            }
        }
        catch
        {
            // Any failure, cancellation included, ends with mpv killed and its socket file
            // removed, so nothing is left running.
            Kill(process);
            process.Dispose();
            if (socketPath != null) File.Delete(socketPath);
            throw;
        }
    }

    /// <summary>
    /// Returns null when mpv is not ready yet (no socket file, pipe timeout, refused connection) so
    /// the caller retries; other exceptions, such as cancellation, pass through.
    /// </summary>
    private static async Task<Stream?> TryConnectAsync(string name, string? socketPath, CancellationToken ct)
    {
        try
        {
            if (socketPath == null)
            {
                var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    await pipe.ConnectAsync(50, ct);
                    return pipe;
                }
                catch
                {
                    await pipe.DisposeAsync();
                    throw;
                }
            }

            // mpv creates the socket file when its server starts; before that there is nothing to
            // connect to.
            if (!File.Exists(socketPath)) return null;
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), ct);
                // With ownsSocket true, disposing the stream also closes the socket, so the
                // session keeps only the stream.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or SocketException)
        {
            return null;
        }
    }

    /// <summary>Starts reporting; called once the caller listens to the events, so not even a quick end is missed.</summary>
    public async Task RunAsync()
    {
        // The read loop runs on its own until the connection closes; observe_property with ids 1
        // and 2 makes mpv report time-pos and pause as property-change events.
        _ = Task.Run(ReadLoopAsync);
        await SendAsync("observe_property", 1, "time-pos");
        await SendAsync("observe_property", 2, "pause");
    }

    /// <summary>Sends one command (mpv's "command" array); replies are not waited for.</summary>
    public async Task SendAsync(params object[] command)
    {
        // For example, SendAsync("cycle", "pause") becomes {"command":["cycle","pause"]}, followed
        // by a newline because mpv reads one JSON message per line.
        var line = JsonSerializer.SerializeToUtf8Bytes(new { command });
        // Keeps each message and its newline together when commands come from several threads.
        await _writeLock.WaitAsync();
        try
        {
            await _ipc.WriteAsync(line);
            await _ipc.WriteAsync("\n"u8.ToArray());
            await _ipc.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // mpv has gone; Ended reports it.
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        var endedNaturally = false;
        try
        {
            // leaveOpen stops the reader from closing _ipc, which Dispose owns.
            using var reader = new StreamReader(_ipc, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // Replies to commands carry no "event" and are skipped.
                if (!root.TryGetProperty("event", out var ev)) continue;
                switch (ev.GetString())
                {
                    case "property-change" when root.TryGetProperty("data", out var data):
                        var name = root.GetProperty("name").GetString();
                        if (name == "time-pos" && data.ValueKind == JsonValueKind.Number)
                            TimeChanged?.Invoke(data.GetDouble());
                        else if (name == "pause" && data.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            PauseChanged?.Invoke(data.GetBoolean());
                        break;
                    case "end-file":
                        // Only the last end-file counts; a reason other than "eof", or none at
                        // all, means stopped or failed.
                        endedNaturally = root.TryGetProperty("reason", out var reason) && reason.GetString() == "eof";
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or SocketException)
        {
        }

        // With --idle=no mpv quits after its file, which closes the connection.
        if (Volatile.Read(ref _disposed) == 0)
            Ended?.Invoke(endedNaturally);
    }

    public void Dispose()
    {
        // _disposed is set before the connection closes, so the read loop's exit finds it set and
        // raises no Ended for a stop the caller asked for.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        Kill(_process);
        _process.Dispose();
        _ipc.Dispose();
        if (_socketPath != null)
        {
            try
            {
                File.Delete(_socketPath);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A process that has already gone is left alone; the exception that can come from that race is
    /// ignored.
    /// </summary>
    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}
