using System.Xml.Linq;
using LosslessExtract.Disc.Media;

namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// The disc title a Blu-ray carries in BDMV/META/DL/bdmt_&lt;lang&gt;.xml
/// (&lt;di:discinfo&gt;&lt;di:title&gt;&lt;di:name&gt;).
/// </summary>
public static class BdmtDiscName
{
    /// <summary>The title from the English file when there is one, else from the first readable one; null if none.</summary>
    public static string? Read(string? discPath)
    {
        if (string.IsNullOrEmpty(discPath)) return null;
        var bdmv = DiscAnalyzer.StructureFolder(discPath, "BDMV");
        var dl = Path.Combine(bdmv, "META", "DL");
        if (!Directory.Exists(dl)) return null;
        var files = Directory.GetFiles(dl, "bdmt_*.xml")
            .OrderBy(f => Path.GetFileName(f).Equals("bdmt_eng.xml", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            try
            {
                var name = XDocument.Load(file).Descendants()
                    .Where(e => e.Name.LocalName == "title")
                    .Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim();
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }
}
