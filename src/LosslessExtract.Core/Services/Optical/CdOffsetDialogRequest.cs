namespace LosslessExtract.Core.Services.Optical;

/// <summary>Why a CD rip stops to ask about the drive's read offset.</summary>
public enum CdOffsetDialogKind
{
    InternetRequired,
    DriveNotRecognized,
    AnotherDiscNeeded,
    OffsetMeasured
}

/// <summary>A question about the drive's read offset: the case, the primary button's text and the message.</summary>
public sealed record CdOffsetDialogRequest(CdOffsetDialogKind Kind, string ActionTitle, string Message);
