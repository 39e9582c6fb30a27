using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using LosslessExtract.Disc.Optical;

namespace LosslessExtract.Core.Services.Optical;

/// <summary>
/// Finds a drive's read offset (in samples) in AccurateRip's published list of drive offsets,
/// by the vendor and product the drive reports, and keeps it for the rest of the session.
/// </summary>
public static partial class CDOffsetResolver
{
    private static readonly ConcurrentDictionary<string, int> Offsets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resolves ahead of a rip so the rip finds the offset already known; failures stay silent.</summary>
    public static async Task PrefetchAsync(ICdRawDeviceFactory factory, string? driveLetter)
    {
        try { await ResolveAsync(factory, driveLetter); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
    }

    /// <summary>The drive's read offset, or null when the drive or its model is not in the list.</summary>
    public static async Task<int?> ResolveAsync(ICdRawDeviceFactory factory, string? driveLetter, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(driveLetter)) return null;
        (string Vendor, string Product)? identity;
        using (var device = factory.Open(driveLetter))
            identity = device?.Identify();
        if (identity is not var (vendor, product)) return null;

        var key = vendor + " - " + product;
        if (Offsets.TryGetValue(key, out var known)) return known;

        var page = await AccurateRipService.Http.GetStringAsync(SettingsManager.Instance.AccurateRipDriveOffsetsUrl, cancellationToken);
        var offset = FindOffset(page, vendor, product);
        if (offset is int found) Offsets[key] = found;
        return offset;
    }

    [GeneratedRegex(@"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Row();

    [GeneratedRegex(@"<td[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Cell();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// The list is an HTML table whose rows begin "VENDOR - PRODUCT" then the signed offset
    /// ("+6", "-472"); names are compared with runs of spaces folded, as INQUIRY pads them.
    /// </summary>
    internal static int? FindOffset(string page, string vendor, string product)
    {
        var wanted = Fold(vendor + " - " + product);
        foreach (Match row in Row().Matches(page))
        {
            var cells = Cell().Matches(row.Groups[1].Value);
            if (cells.Count < 2) continue;
            if (!string.Equals(Fold(cells[0].Groups[1].Value), wanted, StringComparison.OrdinalIgnoreCase)) continue;
            if (int.TryParse(Fold(cells[1].Groups[1].Value).Replace(" ", ""), out var offset)) return offset;
        }
        return null;
    }

    private static string Fold(string html) => Spaces().Replace(WebUtility.HtmlDecode(Tag().Replace(html, " ")), " ").Trim();
}
