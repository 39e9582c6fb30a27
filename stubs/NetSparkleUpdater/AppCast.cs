// Stands in for NetSparkleUpdater's appcast types (not served): reads a Sparkle RSS appcast and
// picks the items newer than the installed version.
using System.Xml.Linq;
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater;

public class AppCastItem
{
    public string? Version { get; set; }
    public string? ShortVersion { get; set; }
    /// <summary>Release notes (markdown).</summary>
    public string? Description { get; set; }
    /// <summary>Empty for an item that offers no download.</summary>
    public string? DownloadLink { get; set; }
    /// <summary>Base64 Ed25519 signature of the downloaded file.</summary>
    public string? DownloadSignature { get; set; }
    public bool IsCriticalUpdate { get; set; }
    public string? OperatingSystem { get; set; }
}

public class UpdateInfo
{
    public UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
    {
        Status = status;
        Updates = updates;
    }

    public UpdateStatus Status { get; }
    /// <summary>Newest first.</summary>
    public List<AppCastItem> Updates { get; }
}

public class AppCastHelper
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>When true, items without an enclosure URL are dropped.</summary>
    public bool FilterOutItemsWithNoDownloadLink { get; set; } = true;

    public static List<AppCastItem> Parse(string xml)
    {
        var items = new List<AppCastItem>();
        foreach (XElement item in XDocument.Parse(xml).Descendants("item"))
        {
            XElement? enclosure = item.Element("enclosure");
            // The enclosure's attributes win over the item's elements, as Sparkle feeds put them
            // in either place.
            string? Read(string name) =>
                (string?)enclosure?.Attribute(Sparkle + name) ?? (string?)item.Element(Sparkle + name);

            items.Add(new AppCastItem
            {
                Version = Read("version"),
                ShortVersion = Read("shortVersionString"),
                Description = (string?)item.Element("description"),
                DownloadLink = (string?)enclosure?.Attribute("url") ?? "",
                DownloadSignature = Read("edSignature"),
                OperatingSystem = Read("os"),
                IsCriticalUpdate = item.Element(Sparkle + "criticalUpdate") != null
                    || item.Element(Sparkle + "tags")?.Element(Sparkle + "criticalUpdate") != null
                    || string.Equals(Read("criticalUpdate"), "true", StringComparison.OrdinalIgnoreCase),
            });
        }
        return items;
    }

    /// <summary>
    /// The items for Windows that are newer than the installed version and not the skipped one, newest
    /// first.
    /// </summary>
    public List<AppCastItem> GetAvailableUpdates(IEnumerable<AppCastItem> items, string installedVersion, string skippedVersion)
    {
        Version installed = ParseVersion(installedVersion);
        return items
            .Where(i => !FilterOutItemsWithNoDownloadLink || !string.IsNullOrWhiteSpace(i.DownloadLink))
            .Where(i => string.IsNullOrEmpty(i.OperatingSystem) || i.OperatingSystem.Equals("windows", StringComparison.OrdinalIgnoreCase))
            .Where(i => ParseVersion(i.Version) > installed)
            .Where(i => string.IsNullOrEmpty(skippedVersion) || i.Version != skippedVersion)
            .OrderByDescending(i => ParseVersion(i.Version))
            .ToList();
    }

    // Missing parts count as 0 so 1.2 and 1.2.0.0 compare equal; a version that cannot be read counts
    // as 0.0.0.0, so it is never offered.
    private static Version ParseVersion(string? text)
    {
        string core = (text ?? "").Split('-', '+', ' ')[0];
        return System.Version.TryParse(core, out Version? v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : new Version(0, 0, 0, 0);
    }
}
