namespace RetroFluxer.Services;

/// <summary>The main window's settings for one system (Amiga, C64, Atari, Apple II …), kept in
/// AppSettings.Systems. Properties, so that the JSON of a problem report can leave some out.</summary>
public sealed class SystemSettings
{
    /// <summary>
    /// These initial values stay wherever the stored JSON lacks the property, since the serializer
    /// sets only the properties it finds.
    /// </summary>
    public string Drive { get; set; } = "B";
    public string DriveType { get; set; } = "35";
    public string DensityPin { get; set; } = "auto";
    public string Format { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Retries { get; set; } = "3";
    public string SeekRetries { get; set; } = "0";
    public string Revs { get; set; } = "";
    public string WriteFolder { get; set; } = "";
    public string Protection { get; set; } = "none";
    public string CopyTarget { get; set; } = "";
    public string CopySource { get; set; } = "";
    public string Port { get; set; } = "";
    public string FlippyOffset { get; set; } = "";
    public string Tab { get; set; } = "read";
    public string ImageType { get; set; } = "";
    public string FileName { get; set; } = "";
    public string SeriesNum { get; set; } = "";
    public string Tracks { get; set; } = "";
    public string AdjustSpeed { get; set; } = "";
    public string IpfFormat { get; set; } = "probe_amiga";
    public string WriteFile { get; set; } = "";
    public string WriteRetries { get; set; } = "";
    public string Precomp { get; set; } = "";
    public string WriteTracks { get; set; } = "";
    public string WriteProtection { get; set; } = "none";
    public string Fs { get; set; } = "";
    public string VolName { get; set; } = "";
    public string VolId { get; set; } = "";
    public string PllPeriod { get; set; } = "";
    public string PllPhase { get; set; } = "";
    public string PllLowpass { get; set; } = "";
    public string ReadExtra { get; set; } = "";
    public string WriteExtra { get; set; } = "";
    public string EraseExtra { get; set; } = "";
    public string EraseRevs { get; set; } = "";
    public string EraseTracks { get; set; } = "";
    public string EraseCycles { get; set; } = "";
    public string StepMode { get; set; } = "auto";
    public string Head0Off { get; set; } = "";
    public string Head1Off { get; set; } = "";
    public string Diskdefs { get; set; } = "";
    public string FluxStart { get; set; } = "";
    public string FluxEnd { get; set; } = "";
    public string FluxRevs { get; set; } = "";
    public string FluxReadRetries { get; set; } = "";
    public string FluxHalf { get; set; } = "";
    public string FluxWriteRetries { get; set; } = "";
    /// <summary>
    /// The flags default to false, so a report JSON that omits one reads as switched off.
    /// </summary>
    public bool DriveSound { get; set; }
    public bool FlippyDrive { get; set; }
    public bool ReadNoIndex { get; set; }
    public bool Series { get; set; }
    public bool Hswap { get; set; }
    public bool Raw { get; set; }
    public bool KeepScp { get; set; }
    public bool EraseFirst { get; set; }
    public bool Verify { get; set; }
    public bool PreErase { get; set; }
    public bool EraseEmpty { get; set; }
    public bool FormatMode { get; set; }
    public bool FormatVerify { get; set; }
    public bool BothSides { get; set; }
    public bool Hfreq { get; set; }
    public bool HardSectors { get; set; }
    public bool Reverse { get; set; }
    public bool GenTg43 { get; set; }
    public bool FluxVerify { get; set; }
    public bool FluxEraseFirst { get; set; }
    public bool FluxHfreq { get; set; }
    public bool WriteHfreq { get; set; }
    public int DriveSoundVolume { get; set; } = 50;

    /// <summary>Settings of a system that has none stored yet: its first format.</summary>
    public static SystemSettings Default(string system) =>
        new() { Format = Profiles.ForSystem(system).FirstOrDefault()?.Format ?? "" };
}
