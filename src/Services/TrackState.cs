namespace RetroFluxer.Services;

/// <summary>State of one track in the track map and in the results of a job.</summary>
public enum TrackState
{
    Unknown, None, Busy, Good, Ok, Exact, Verified, VerifiedAfterRetry, Retried, Written, Edited,
    Warning, Weak, Odd, Special, Protected, Custom, Amiga, OtherFormat, Raw, Verify, VerifyFailed,
    Bad, Damaged, Error, Skipped, Empty, Blank, Erased, Unused,
}

/// <summary>What a job reports about one track.</summary>
public sealed record TrackEvent(int Cyl, int Head, TrackState State, string Detail = "", int Found = -1,
    int Expected = -1, int Attempts = 0);
