namespace RetroFluxer.Services;

// Per-track result of a G64 image analysis.
public sealed record G64Track(int Index, double Number, int Bytes, int Speed, int Syncs,
    int Expected, int SectorsOk, int Errors, int HeaderTrack, string Diskid, int RawSyncs = 0);
