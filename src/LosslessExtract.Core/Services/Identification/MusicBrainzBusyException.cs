namespace LosslessExtract.Core.Services.Identification;

/// <summary>MusicBrainz answered 503: its rate limit was hit or the server is overloaded. The
/// message is meant to be shown to the user as is.</summary>
public class MusicBrainzBusyException : Exception
{
    public MusicBrainzBusyException()
        : base("MusicBrainz is busy right now. Please wait a moment and try again.")
    {
    }
}
