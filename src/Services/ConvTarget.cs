namespace RetroFluxer.Services;

/// <summary>What ImageConverter turns an image into.</summary>
public enum ConvTarget { Sector, St, Msa, Stx, G64, Nib, Nbz, Do, Po, Woz, Hfe, Protected }
