namespace LosslessExtract.Core.Services.Preview;

/// <summary>The kind of disc whose picture is on the plate; it decides which remote buttons the plate bar offers.</summary>
public enum PlateDisc
{
    VideoDvd,
    AudioDvd,
    BluRay,
}

/// <summary>
/// State of the plate bar's disc remote (top menu, pop-up menu, stop) for the disc that is playing.
/// </summary>
public sealed record PlateControls(PlateDisc Disc, bool SessionLive, bool PopupAvailable)
{
    public string PopupToolTip => PopupAvailable ? "Pop-up Menu" : "No pop-up menu on this disc";

    public string TopMenuToolTip => Disc == PlateDisc.BluRay ? "Top Menu" : "Disc Menu";
}
