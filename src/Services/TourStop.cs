namespace LosslessExtract.Services;

/// <summary>The stops of the guided tour, each pointing at one control of the main view.</summary>
public enum TourStop
{
    AddSources,
    NetworkSACD,
    Extract,
    ExpandSource,
    GaplessCue,
    Audition,
    AcoustID,
    PasteTracklist,
    TagSearch
}
