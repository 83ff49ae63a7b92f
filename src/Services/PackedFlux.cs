using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetroFluxer.Services;

/// <summary>
///   Spur für die Aufbewahrung: jede gemessene Zeit, die in 16 Bit passt,
///   ist genau eine Zahl; längere Zeiten werden in Stücke zu 0xffff zerlegt.
/// </summary>
public sealed class PackedFlux
{
	const int Max = 0xffff;
	readonly ushort[] _d;
	readonly long[] _index;
	readonly double _freq;

	public PackedFlux(FluxTrack t)
	{
		_index = t.Index.ToArray();
		_freq = t.SampleFreq;
		int n = t.Flux.Count;
		// Each value v takes v / 0xffff full chunks plus one remainder entry, so 140000 is stored
		// as 0xffff, 0xffff, 8930.
		foreach (var v in t.Flux)
			n += v / Max;
		_d = new ushort[n];
		int i = 0;
		foreach (var v in t.Flux)
		{
			int w = v;
			for (; w >= Max; w -= Max)
				_d[i++] = Max;
			_d[i++] = (ushort)w;
		}
	}

	public FluxTrack Unpack()
	{
		var flux = new List<int>(_d.Length);
		int acc = 0;
		foreach (var v in _d)
		{
			acc += v;
			// A 0xffff entry always continues the value, so an exact 0xffff is stored as 0xffff,
			// 0.
			if (v == Max)
				continue;
			flux.Add(acc);
			acc = 0;
		}
		return new FluxTrack { Flux = flux, Index = _index.ToList(), SampleFreq = _freq };
	}
}
