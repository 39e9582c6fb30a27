/*
 * Tests NetSparkleUpdater against a canned appcast and canned downloads served by WebReplies
 * instead of the network. The first test checks which appcast items count as updates, and in what
 * order, with and without the skip list. The second checks that a download is kept only when its
 * Ed25519 signature verifies. Each test gets its own temp folder, which Dispose deletes.
 */
using System.Net;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NSec.Cryptography;

namespace LosslessExtract.Core.Tests;

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Five items: one older than the installed version, one for macOS only, the newest (signed and
    /// marked critical), one with a version element but no enclosure, and one equal to the
    /// installed version.
    /// </summary>
    private const string AppCast = """
        <?xml version="1.0" encoding="utf-8"?>
        <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
          <channel>
            <item><title>Old</title><enclosure url="https://dl.test/1.1.exe" sparkle:version="1.1.0.0" sparkle:os="windows" /></item>
            <item><title>Mac only</title><enclosure url="https://dl.test/3.0.dmg" sparkle:version="3.0.0.0" sparkle:os="macos" /></item>
            <item>
              <title>Newest</title>
              <description>## Fixes</description>
              <sparkle:criticalUpdate />
              <enclosure url="https://dl.test/2.1.exe" sparkle:version="2.1.0.5" sparkle:shortVersionString="2.1" sparkle:edSignature="c2ln" sparkle:os="windows" />
            </item>
            <item><title>Renewal</title><sparkle:version>2.0.0.0</sparkle:version></item>
            <item><title>Same</title><enclosure url="https://dl.test/1.5.exe" sparkle:version="1.5" /></item>
          </channel>
        </rss>
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("updater-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task TheNewestApplicableItemComesFirst()
    {
        var configuration = new Configuration(new Accessor("1.5.0.0"));
        configuration.SetVersionToSkip("2.1.0.5");
        // Only downloads are signature-checked, so the unsigned feed is still read.
        var sparkle = new SparkleUpdater("https://feed.test/appcast", new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, ""),
            new WebReplies(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(AppCast) }))
        {
            Configuration = configuration,
        };
        sparkle.AppCastHelper.FilterOutItemsWithNoDownloadLink = false;

        // The first check ignores the skip list; the second honours it and so drops 2.1.0.5.
        UpdateInfo manual = await sparkle.CheckForUpdatesQuietly(ignoreSkippedVersions: true);
        UpdateInfo automatic = await sparkle.CheckForUpdatesQuietly(ignoreSkippedVersions: false);

        Assert.Equal(UpdateStatus.UpdateAvailable, manual.Status);
        Assert.Equal(["2.1.0.5", "2.0.0.0"], manual.Updates.Select(u => u.Version));
        AppCastItem newest = manual.Updates[0];
        Assert.Equal(("2.1", "https://dl.test/2.1.exe", "c2ln", "## Fixes", true),
            (newest.ShortVersion, newest.DownloadLink, newest.DownloadSignature, newest.Description, newest.IsCriticalUpdate));
        // The skipped version is left out of automatic checks; the renewal item has no download link.
        Assert.Equal("", Assert.Single(automatic.Updates).DownloadLink);
    }

    [Fact]
    public async Task ADownloadIsKeptOnlyWhenItsSignatureVerifies()
    {
        using Key key = Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        using Key otherKey = Key.Create(SignatureAlgorithm.Ed25519);
        // 300,000 random bytes stand in for the installer the fake server returns.
        byte[] installer = new byte[300_000];
        Random.Shared.NextBytes(installer);
        // The checker gets the raw public key of the signing key as Base64.
        string publicKey = Convert.ToBase64String(key.Export(KeyBlobFormat.RawPublicKey));
        var sparkle = new SparkleUpdater("https://feed.test/appcast", new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, publicKey),
            new WebReplies(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) }))
        {
            // Fixes where the download lands, so the test can find Setup.exe in its own folder.
            TmpDownloadFilePath = _folder,
            TmpDownloadFileNameWithExtension = "Setup.exe",
        };
        string? finished = null, corrupt = null;
        int lastPercent = -1;
        sparkle.DownloadFinished += (_, path) => finished = path;
        sparkle.DownloadedFileIsCorrupt += (_, path) => corrupt = path;
        sparkle.DownloadMadeProgress += (_, _, args) => lastPercent = args.ProgressPercentage;

        // Signed with the matching key: the download-finished event fires, the file matches the
        // served bytes, and progress reached 100.
        await sparkle.InitAndBeginDownload(Item(Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, installer))));
        Assert.Equal(Path.Combine(_folder, "Setup.exe"), finished);
        Assert.Equal(installer, File.ReadAllBytes(finished!));
        Assert.Equal(100, lastPercent);

        finished = null;
        // Signed with another key: download-finished does not fire, the corrupt event names the
        // file, and the file is deleted.
        await sparkle.InitAndBeginDownload(Item(Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(otherKey, installer))));
        Assert.Null(finished);
        Assert.Equal(Path.Combine(_folder, "Setup.exe"), corrupt);
        Assert.False(File.Exists(corrupt));
    }

    private static AppCastItem Item(string signature) =>
        new() { Version = "2.0.0.0", DownloadLink = "https://dl.test/2.0.exe", DownloadSignature = signature };

    /// <summary>
    /// Supplies the version under test; the other assembly details are fixed values.
    /// </summary>
    private sealed record Accessor(string AssemblyVersion) : IAssemblyAccessor
    {
        public string AssemblyCompany => "Test";
        public string AssemblyCopyright => "";
        public string AssemblyDescription => "";
        public string AssemblyTitle => "Test";
        public string AssemblyProduct => "Test";
    }
}
