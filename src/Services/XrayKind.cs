namespace RetroFluxer.Services;

/// <summary>What a stretch of a track holds in the X-ray. The first eleven values are in the order
/// of XrayRenderer's colour table; 0 fills a track that nothing was found on.</summary>
public enum XrayKind : byte
{
    None, DataEven, DataOdd, Sync, Header, Gap, Error, Weak, Density, Raw, Long,
    Good, Demanded, Fixed, FluxHole, StableFlux,
}

/// <summary>Where an X-ray's tracks come from.</summary>
public enum XraySource { Flux, ScpFile, Image, SectorImage, TrackImage }
