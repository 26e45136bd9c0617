namespace Cyrerix.Services;

/// <summary>
/// Person ingest errors: PulseDisabled, UnknownEventType or FieldTooLong.
/// </summary>
public enum PersonIngestError
{
    PulseDisabled = 0,
    UnknownEventType = 1,
    FieldTooLong = 2,
}
