namespace LosslessExtract.Core.Services.Optical;

/// <summary>
/// The disc identity AccurateRip files its results under: the number of audio tracks, two
/// sums over the audio tracks' start sectors and the lead-out, and the CDDB ID.
/// </summary>
public sealed record AccurateRipTOC(int AudioTrackCount, uint DiscId1, uint DiscId2, uint CddbId)
{
    public static AccurateRipTOC? FromDiscInfo(CDInfo cdInfo) => FromToc(cdInfo.Toc);

    /// <summary>
    /// Data tracks (Mixed Mode, Enhanced CD) are left out of the sums and the count, but the
    /// lead-out is the end of the whole disc. Sector 0 counts as 1 in the second sum so the
    /// first track still weighs in. Null for a disc without audio.
    /// </summary>
    public static AccurateRipTOC? FromToc(CdToc toc)
    {
        var audio = toc.Tracks.Where(t => t.IsAudio).ToList();
        if (audio.Count == 0) return null;

        uint id1 = 0, id2 = 0;
        for (var i = 0; i < audio.Count; i++)
        {
            id1 += (uint)audio[i].StartLBA;
            id2 += (uint)Math.Max(audio[i].StartLBA, 1) * (uint)(i + 1);
        }
        id1 += (uint)toc.LeadOutLBA;
        id2 += (uint)Math.Max(toc.LeadOutLBA, 1) * (uint)(audio.Count + 1);
        return new AccurateRipTOC(audio.Count, id1, id2, toc.CddbDiscId());
    }

    /// <summary>"003-00084264-001cc184-19117f03", the form rippers print.</summary>
    public override string ToString() => $"{AudioTrackCount:D3}-{DiscId1:x8}-{DiscId2:x8}-{CddbId:x8}";

    /// <summary>The database file's path below the service's base address, fanned out by the last digits of the first ID.</summary>
    public string DatabasePath =>
        $"accuraterip/{DiscId1 & 0xF:x}/{(DiscId1 >> 4) & 0xF:x}/{(DiscId1 >> 8) & 0xF:x}/dBAR-{this}.bin";
}
