using System;
using System.Diagnostics.CodeAnalysis;

namespace RetroFluxer.Services;

/// <summary>Auswertung einer Spur eines Commodore-GCR-Images (.g64): Spurlänge, Tempo, Syncs und gelesene Sektoren.</summary>
public sealed record G64Track(int Index, double Number, int Bytes, int Speed, int Syncs, int Expected,
    int SectorsOk, int Errors, int HeaderTrack, string Diskid, int RawSyncs = 0);
