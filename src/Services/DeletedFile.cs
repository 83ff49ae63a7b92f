/*
 * Holds one deleted file's names, folder, size, state, counts and raw bytes.
 */
using SharpCompress.Common;
using SharpCompress.Writers;

namespace RetroFluxer.Services;

/// <summary>
/// Record equality compares Data by array reference, not by contents.
/// </summary>
public sealed record DeletedFile(string Name, string Folder, string FileName, long Size, DeletedState State, int Found, int Blocks, byte[] Data);
