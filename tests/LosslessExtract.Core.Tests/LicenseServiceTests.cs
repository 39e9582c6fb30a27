using System.Net;
using System.Text;
using LosslessExtract.Core.Services;
using LosslessExtract.Services;
using static LosslessExtract.Services.LicenseService;

namespace LosslessExtract.Core.Tests;

public class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// The clock is handed to the service, so day counts here are exact and not tied to the real
    /// date.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _folder = Directory.CreateTempSubdirectory("license-tests").FullName;
    private readonly SettingsManager _settings;
    private readonly List<string> _requests = [];

    public LicenseServiceTests()
    {
        // Each test gets its own settings file in a fresh temp folder, which Dispose deletes.
        _settings = new SettingsManager(Path.Combine(_folder, "settings.json")) { LicenseServerUrl = "https://licence.test/" };
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Answers every request with the reply for its path ("activate", "trial", "retrieve").</summary>
    private LicenseService Service(Func<string, HttpResponseMessage> reply) =>
        new(_settings, new WebReplies(request =>
        {
            // The server URL ends in "/", so "/activate" becomes "activate"; _requests keeps the
            // order in which the calls were made.
            string path = request.RequestUri!.AbsolutePath.Trim('/');
            _requests.Add(path);
            return reply(path);
        }), () => Now);

    private static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task TrialDaysComeFromTheStoredFirstRunAndTheClock()
    {
        // With 10.5 days used of the 14 the other tests imply (1 used leaves 13, 12 used leave 2),
        // the expected 4 means the half day is not taken off.
        _settings.TrialStartDate = Now.AddDays(-10.5);
        var service = Service(_ => Json("""{"status":"trial"}"""));

        await service.VerifyOnceAsync();

        Assert.Equal(LicenseStatus.Trial, service.Status);
        Assert.Equal(4, service.DaysRemaining);
        Assert.Equal("Trial: 4 days remaining", service.TrialStatusString);
    }

    [Fact]
    public async Task TrialEndsAfterItsDaysAndWhenTheClockIsBeforeTheFirstRun()
    {
        // Exactly TrialDays used is already expired, with no last day at zero.
        _settings.TrialStartDate = Now.AddDays(-TrialDays);
        var service = Service(_ => Json("""{"status":"trial"}"""));
        await service.VerifyOnceAsync();
        Assert.Equal(LicenseStatus.TrialExpired, service.Status);

        // Setting the clock back must not bring days back.
        Assert.Equal(0, TrialDaysRemaining(Now.AddDays(1), Now));
    }

    [Fact]
    public async Task FirstRunIsStoredAndTheServersEarlierRecordWins()
    {
        // No start is stored locally, and the server reports one 12 days back. That earlier date
        // is the one kept and written to settings. $$ makes {{...}} the interpolation, so single
        // braces stay JSON.
        var service = Service(_ => Json($$"""{"status":"trial","trialStart":"{{Now.AddDays(-12):O}}"}"""));

        await service.VerifyOnceAsync();

        Assert.Equal(2, service.DaysRemaining);
        Assert.Equal(Now.AddDays(-12), _settings.TrialStartDate);
    }

    [Fact]
    public async Task ARefusedTrialIsExpiredEvenOnTheFirstDay()
    {
        var service = Service(_ => Json("""{"status":"refused"}"""));

        await service.VerifyOnceAsync();

        Assert.Equal(LicenseStatus.TrialExpired, service.Status);
        // A refusal still records the first run as now.
        Assert.Equal(Now, _settings.TrialStartDate);
    }

    [Fact]
    public async Task AnAcceptedSerialLicensesAndIsStored()
    {
        var service = Service(_ => Json("""{"status":"licensed","updatesExpiry":"2027-01-31T00:00:00Z"}"""));

        // Surrounding spaces are trimmed and the serial is upper-cased before it is stored.
        Assert.True(await service.ValidateSerialAsync(" abcd-efgh-ijkl-mnop "));

        Assert.Equal(LicenseStatus.Licensed, service.Status);
        Assert.Equal("ABCD-EFGH-IJKL-MNOP", _settings.LicenseSerial);
        Assert.Equal(new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc), service.UpdatesExpiryDate);
    }

    [Fact]
    public async Task RenewalRequiredThrowsAndDoesNotLicenseThisVersion()
    {
        var service = Service(_ => Json("""{"status":"renewal_required","message":"Renew your plan.","renewalUrl":"https://shop.test/renew/42"}"""));

        var ex = await Assert.ThrowsAsync<RenewalRequiredException>(() => service.ValidateSerialAsync("ABCD-EFGH-IJKL-MNOP"));

        Assert.Equal("Renew your plan.", ex.Message);
        // The serial is recognised but this version is not covered, so this is a distinct status,
        // not Licensed.
        Assert.Equal(LicenseStatus.LicensedIneligibleVersion, service.Status);
        Assert.Equal(new Uri("https://shop.test/renew/42"), service.RenewalUri);
    }

    /// <summary>
    /// A licence is granted only by a 2xx reply whose body parses as "licensed". Otherwise the
    /// status stays Checking and nothing is stored.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"status":"refused"}""")]
    [InlineData(HttpStatusCode.Forbidden, """{"status":"licensed"}""")]
    [InlineData(HttpStatusCode.OK, "<html>licensed</html>")]
    public async Task ARefusalOrAnythingUnreadableIsNotALicence(HttpStatusCode code, string body)
    {
        var service = Service(_ => Json(body, code));

        Assert.False(await service.ValidateSerialAsync("ABCD-EFGH-IJKL-MNOP"));

        Assert.Equal(LicenseStatus.Checking, service.Status);
        Assert.Null(_settings.LicenseSerial);
    }

    [Fact]
    public async Task AnUnreachableServerIsALicenseErrorNotALicence()
    {
        // A transport failure and a 5xx reply both throw. A refusal instead returns false, so
        // callers can tell "no" from "no answer".
        var down = Service(_ => throw new HttpRequestException("no route"));
        var failing = Service(_ => Json("{}", HttpStatusCode.BadGateway));

        await Assert.ThrowsAsync<LicenseException>(() => down.ValidateSerialAsync("ABCD-EFGH-IJKL-MNOP"));
        await Assert.ThrowsAsync<LicenseException>(() => failing.ValidateSerialAsync("ABCD-EFGH-IJKL-MNOP"));

        Assert.Equal(LicenseStatus.Checking, down.Status);
        Assert.Null(_settings.LicenseSerial);
    }

    [Fact]
    public async Task StartUpAsksToRetryWhileTheServerIsUnreachableAndGrantsNothing()
    {
        var asked = new List<bool>();
        var service = Service(_ => Json("{}", HttpStatusCode.ServiceUnavailable));
        // A 503 still counts as the server answering, hence true both times. Returning false on
        // the second ask ends the loop.
        service.RetryWhenUnreachable = serverAnswered =>
        {
            asked.Add(serverAnswered);
            return Task.FromResult(asked.Count < 2);
        };

        await service.Initialize();

        Assert.Equal([true, true], asked);
        Assert.Equal(LicenseStatus.Checking, service.Status);
    }

    [Fact]
    public async Task AStoredSerialTheServerNoLongerAcceptsFallsBackToTheTrial()
    {
        _settings.LicenseSerial = "ABCD-EFGH-IJKL-MNOP";
        _settings.TrialStartDate = Now.AddDays(-1);
        // Only "activate" refuses. The stored serial is cleared and a trial request follows,
        // counted from the stored start.
        var service = Service(path => Json(path == "activate" ? """{"status":"refused"}""" : """{"status":"trial"}"""));

        await service.VerifyOnceAsync();

        Assert.Equal(["activate", "trial"], _requests);
        Assert.Null(_settings.LicenseSerial);
        Assert.Equal(LicenseStatus.Trial, service.Status);
        Assert.Equal(13, service.DaysRemaining);
    }

    [Fact]
    public async Task RetrievingASerialReportsTheServersAnswer()
    {
        var service = Service(_ => Json("""{"success":true,"message":"Sent to a***@example.com"}"""));
        // Unlike validation, retrieval reports a network failure as an unsuccessful response, not
        // an exception.
        var down = Service(_ => throw new HttpRequestException("offline"));

        var sent = await service.RetrieveLicenseAsync("a@example.com");
        var failed = await down.RetrieveLicenseAsync("a@example.com");

        Assert.Equal(new RetrievalResponse("Sent to a***@example.com", true), sent);
        Assert.False(failed.Success);
    }
}
