using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using LosslessExtract.Core.Services;

namespace LosslessExtract.Services;

/// <summary>
/// The licence, trial and update-plan state. Every grant comes from the licence server (its base
/// address is https://licensing.example/, in Debug builds SettingsManager.LicenseServerUrl): a stored
/// serial is checked again at each start, and the trial runs only while the server confirms it for
/// this machine. Nothing stored locally licenses the program by itself.
/// The server takes JSON posts relative to its base: "activate" {serial, fingerprint, version} answers
/// {status: licensed | update_expired | renewal_required | refused, message, updatesExpiry, renewalUrl};
/// "trial" {fingerprint, firstRun} answers {status: trial | refused, trialStart}; "retrieve" {email}
/// answers {success, message}.
/// </summary>
public sealed class LicenseService : INotifyPropertyChanged
{
    /// <summary>Length of the trial, counted from the first run on this machine.</summary>
    internal const int TrialDays = 14;

    private static LicenseService? _instance;

    private readonly SettingsManager _settings;
    private readonly HttpClient _http;
    private readonly Func<DateTime> _utcNow;
    private Task? _verification;
    private LicenseStatus _status = LicenseStatus.Checking;
    private int _daysRemaining;
    private DateTime? _updatesExpiryDate;
    private Uri? _serverRenewalUri;
    private string? _hardwareFingerprint;

    public enum LicenseStatus
    {
        /// <summary>The server has not answered yet; nothing is granted.</summary>
        Checking,
        Trial,
        TrialExpired,
        Licensed,
        /// <summary>Licensed; this version is covered but the update plan has ended.</summary>
        LicensedUpdateExpired,
        /// <summary>The licence is valid but this version was released after the update plan ended.</summary>
        LicensedIneligibleVersion,
    }

    public sealed record RetrievalResponse(string Message, bool Success);

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    public class RenewalRequiredException : LicenseException
    {
        public RenewalRequiredException(string message) : base(message) { }
    }

    /// <summary>The server could not be reached (ServerAnswered false) or answered with a server error.</summary>
    internal sealed class ServerUnreachableException : Exception
    {
        public ServerUnreachableException(bool serverAnswered, Exception? inner = null)
            : base("The license server could not be reached.", inner) => ServerAnswered = serverAnswered;

        public bool ServerAnswered { get; }
    }

    public static LicenseService Instance => _instance ??= new LicenseService(SettingsManager.Instance, new HttpClientHandler(), () => DateTime.UtcNow);

    internal LicenseService(SettingsManager settings, HttpMessageHandler handler, Func<DateTime> utcNow)
    {
        _settings = settings;
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        _utcNow = utcNow;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Asked when the server cannot be reached at start-up, with true when it answered with a server
    /// error and false when there was no connection; returning true tries again. When unset or false,
    /// the status stays Checking.
    /// </summary>
    public Func<bool, Task<bool>>? RetryWhenUnreachable { get; set; }

    public LicenseStatus Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// True while the server has granted use: a licence covering this version, or a trial with days
    /// left. Checking, an expired trial and a version past the update plan are not.
    /// </summary>
    public bool GrantsUse => Status is LicenseStatus.Licensed or LicenseStatus.LicensedUpdateExpired
        || (Status == LicenseStatus.Trial && DaysRemaining > 0);

    /// <summary>Whole days left in the trial; 0 once it has ended.</summary>
    public int DaysRemaining
    {
        get => _daysRemaining;
        private set => Set(ref _daysRemaining, value);
    }

    public string TrialStatusString => Status == LicenseStatus.TrialExpired
        ? "Your trial has expired. Enter a license to keep using Lossless Extract."
        : DaysRemaining == 1 ? "Trial: 1 day remaining" : $"Trial: {DaysRemaining} days remaining";

    public DateTime? UpdatesExpiryDate
    {
        get => _updatesExpiryDate;
        private set => Set(ref _updatesExpiryDate, value);
    }

    public string StoredSerial => _settings.LicenseSerial ?? "";

    /// <summary>The renewal page the server named, otherwise the server's renewal page for this machine.</summary>
    public Uri? RenewalUri => _serverRenewalUri
        ?? (Uri.TryCreate(ServerBase, "renew?fp=" + Uri.EscapeDataString(HardwareFingerprint), out Uri? uri) ? uri : null);

    /// <summary>A hash of the machine's identity, so the raw identifier never leaves the machine.</summary>
    public string HardwareFingerprint => _hardwareFingerprint ??= ComputeFingerprint();

    private Uri? ServerBase
    {
        get
        {
            // Only a Debug build (run against stubs/LicenseServer) takes the address from the settings: in a
            // release build no settings file can name a server of its own that grants.
#if DEBUG
            string url = _settings.LicenseServerUrl;
#else
            string url = "https://licensing.example/";
#endif
            // A base without a trailing slash would lose its last segment when joined.
            return Uri.TryCreate(url.EndsWith('/') ? url : url + "/", UriKind.Absolute, out Uri? uri) ? uri : null;
        }
    }

    /// <summary>Starts the start-up check once; later calls return the same task.</summary>
    public Task Initialize() => _verification ??= VerifyAsync();

    public async Task<bool> ValidateSerialAsync(string serial)
    {
        serial = serial.Trim().ToUpperInvariant();
        ServerReply reply;
        try
        {
            reply = await PostAsync("activate", new { serial, fingerprint = HardwareFingerprint, version = AppVersion });
        }
        catch (ServerUnreachableException)
        {
            throw new LicenseException("Could not reach the license server. Check your internet connection and try again.");
        }

        if (!ApplyLicenseReply(reply))
        {
            if (!string.IsNullOrWhiteSpace(reply.Message))
            {
                throw new LicenseException(reply.Message);
            }
            return false;
        }

        _settings.LicenseSerial = serial;
        OnPropertyChanged(nameof(StoredSerial));
        if (Status == LicenseStatus.LicensedIneligibleVersion)
        {
            throw new RenewalRequiredException(reply.Message
                ?? "Your license is valid, but your update plan ended before this version was released. Renew it to use this version.");
        }
        return true;
    }

    public async Task<RetrievalResponse> RetrieveLicenseAsync(string email)
    {
        try
        {
            ServerReply reply = await PostAsync("retrieve", new { email });
            bool sent = reply.Success == true;
            return new RetrievalResponse(reply.Message
                ?? (sent ? "Your serial number has been sent to your email address." : "No license was found for this email address."), sent);
        }
        catch (ServerUnreachableException)
        {
            return new RetrievalResponse("Could not reach the license server. Check your internet connection and try again.", false);
        }
    }

    private async Task VerifyAsync()
    {
        Status = LicenseStatus.Checking;
        while (true)
        {
            try
            {
                await VerifyOnceAsync();
                return;
            }
            catch (ServerUnreachableException ex)
            {
                if (RetryWhenUnreachable == null || !await RetryWhenUnreachable(ex.ServerAnswered))
                {
                    return;
                }
            }
        }
    }

    internal async Task VerifyOnceAsync()
    {
        string serial = StoredSerial;
        if (serial.Length > 0)
        {
            ServerReply reply = await PostAsync("activate", new { serial, fingerprint = HardwareFingerprint, version = AppVersion });
            if (ApplyLicenseReply(reply))
            {
                return;
            }
            // The server no longer accepts the stored serial (refunded, revoked): forget it and fall
            // back to the trial.
            _settings.LicenseSerial = null;
            OnPropertyChanged(nameof(StoredSerial));
        }

        DateTime now = _utcNow();
        DateTime firstRun = _settings.TrialStartDate ??= now;
        ServerReply trial = await PostAsync("trial", new { fingerprint = HardwareFingerprint, firstRun });
        if (trial.Status != "trial")
        {
            DaysRemaining = 0;
            Status = LicenseStatus.TrialExpired;
            OnPropertyChanged(nameof(TrialStatusString));
            return;
        }

        // The server's record of this machine's first run wins when it is earlier, so removing the
        // local settings does not restart the trial.
        if (trial.TrialStart is DateTime serverStart && serverStart < firstRun)
        {
            _settings.TrialStartDate = firstRun = serverStart;
        }
        DaysRemaining = TrialDaysRemaining(firstRun, now);
        Status = DaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
        OnPropertyChanged(nameof(TrialStatusString));
    }

    /// <summary>
    /// Days left of a trial begun at <paramref name="firstRun"/>. A clock set before the first run is
    /// not trusted and ends the trial.
    /// </summary>
    internal static int TrialDaysRemaining(DateTime firstRun, DateTime now)
    {
        if (now < firstRun)
        {
            return 0;
        }
        return Math.Max(0, TrialDays - (int)(now - firstRun).TotalDays);
    }

    /// <summary>Sets the licensed statuses from an activation reply; false when the server refused.</summary>
    private bool ApplyLicenseReply(ServerReply reply)
    {
        LicenseStatus? status = reply.Status switch
        {
            "licensed" => LicenseStatus.Licensed,
            "update_expired" => LicenseStatus.LicensedUpdateExpired,
            "renewal_required" => LicenseStatus.LicensedIneligibleVersion,
            _ => null,
        };
        if (status == null)
        {
            return false;
        }

        UpdatesExpiryDate = reply.UpdatesExpiry;
        _serverRenewalUri = Uri.TryCreate(reply.RenewalUrl, UriKind.Absolute, out Uri? renewal)
            && (renewal.Scheme == Uri.UriSchemeHttps || renewal.Scheme == Uri.UriSchemeHttp) ? renewal : null;
        Status = status.Value;
        return true;
    }

    /// <summary>
    /// Posts JSON to the server. A 4xx reply or an unreadable body reads as a refusal; no connection,
    /// a timeout or a 5xx reply throws ServerUnreachableException.
    /// </summary>
    private async Task<ServerReply> PostAsync(string path, object body)
    {
        if (ServerBase is not Uri server)
        {
            throw new ServerUnreachableException(serverAnswered: false);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(new Uri(server, path), body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ServerUnreachableException(serverAnswered: false, ex);
        }

        using (response)
        {
            if ((int)response.StatusCode >= 500)
            {
                throw new ServerUnreachableException(serverAnswered: true);
            }
            try
            {
                return (response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServerReply>() : null)
                    ?? new ServerReply();
            }
            catch (System.Text.Json.JsonException)
            {
                return new ServerReply();
            }
        }
    }

    private static string AppVersion =>
        (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0)).ToString();

    private static string ComputeFingerprint()
    {
        string? id = null;
        if (OperatingSystem.IsWindows())
        {
            id = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }
        else if (File.Exists("/etc/machine-id"))
        {
            id = File.ReadAllText("/etc/machine-id").Trim();
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(id ?? Environment.MachineName));
        return Convert.ToHexString(hash, 0, 16);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The server's answer; Status is absent or "refused" when nothing is granted.</summary>
    private sealed class ServerReply
    {
        public string? Status { get; set; }
        public string? Message { get; set; }
        public bool? Success { get; set; }
        public DateTime? UpdatesExpiry { get; set; }
        public string? RenewalUrl { get; set; }
        public DateTime? TrialStart { get; set; }
    }
}
