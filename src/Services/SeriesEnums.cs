namespace RetroFluxer.Services;

/// <summary>Verdict on one disk of a series backup; the default means not read.</summary>
public enum SeriesVerdict { None, Good, Protected, Faulty, Failed, Empty }

/// <summary>State of one image in a series write; the default means not written yet.</summary>
public enum SeriesWriteState { Open, Writing, Good, Failed, Skipped }

/// <summary>When a series backup keeps the flux of a disk as SCP; the series window's "Needed" is
/// the backup's "Issues": only for a disk with findings.</summary>
public enum SeriesScp { Never, Issues, Needed = Issues, Always }

/// <summary>What an item of a label design draws.</summary>
public enum LabelItemKind { None, Text, Box, Image }
