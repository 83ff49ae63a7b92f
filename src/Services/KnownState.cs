namespace RetroFluxer.Services;

/// <summary>How an image compares with the lists of known images.</summary>
public enum KnownState { Unknown, Good, Faulty, Different, Bad = Faulty }
