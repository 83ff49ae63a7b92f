namespace RetroFluxer.Services;

/// <summary>A file-system operation on an image that cannot be done; the message is shown to the
/// user as it is.</summary>
public sealed class DiskFsException(string message) : Exception(message);
