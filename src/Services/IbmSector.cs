/*
 * Holds sector ID values and positions; Size is 128 << N, capped at 32768.
 */
using System.IO; using System.IO.Ports; using System.Diagnostics;
namespace RetroFluxer.Services;

public sealed record IbmSector(int IdamPos, int DamPos, int C, int H, int R, int N, int Mark)
{ public int Size => N > 7 ? 32768 : 128 << N; }
