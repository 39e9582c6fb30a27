/*
 * Checks that SettingsManager stores its values in the JSON file at the path it is given, that a
 * new instance reads them back while untouched values keep their defaults, and that an unparsable
 * file leaves every value at its default.
 */
using LosslessExtract.Core.Services;

namespace LosslessExtract.Core.Tests;

public class SettingsManagerTests
{
    [Fact]
    public void SettingsWrittenAreReadBackByANewInstance()
    {
        // The test never creates this folder; cleanup deletes it only if it appeared.
        var folder = Path.Combine(Path.GetTempPath(), $"le-settings-{Guid.NewGuid():N}");
        var path = Path.Combine(folder, "settings.json");
        try
        {
            var checkedAt = new DateTime(2026, 3, 1, 12, 30, 0, DateTimeKind.Utc);
            var settings = new SettingsManager(path);
            Assert.Equal("auto", settings.GetCodecDefaultFormat("pcm"));
            Assert.Null(settings.LastUpdateCheck);

            settings.SidebarWidth = 512.5;
            settings.CommunityReplaceExistingTitles = true;
            settings.TagMetadataSource = "discogs";
            settings.TourSeenStops = new List<string> { "AddSources", "Extract" };
            // No save call follows: the reloaded values show the setters write the file
            // themselves.
            settings.LastUpdateCheck = checkedAt;

            var reloaded = new SettingsManager(path);
            Assert.Equal(512.5, reloaded.SidebarWidth);
            Assert.True(reloaded.CommunityReplaceExistingTitles);
            Assert.Equal("discogs", reloaded.TagMetadataSource);
            Assert.Equal(new[] { "AddSources", "Extract" }, reloaded.TourSeenStops);
            Assert.Equal(checkedAt, reloaded.LastUpdateCheck);
            // Untouched settings keep their defaults.
            Assert.True(reloaded.ShowUpsampledBadge);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void DamagedSettingsFileStartsFromDefaults()
    {
        var path = Path.Combine(Path.GetTempPath(), $"le-settings-{Guid.NewGuid():N}.json");
        // JSON cut off mid-value, which cannot be parsed.
        File.WriteAllText(path, "{ \"SidebarWidth\": ");
        try
        {
            // 420 is the default sidebar width.
            Assert.Equal(420.0, new SettingsManager(path).SidebarWidth);
        }
        finally { File.Delete(path); }
    }
}
