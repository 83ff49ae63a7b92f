using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RetroFluxer.Services;

namespace RetroFluxer.Services;

public sealed record RescueStep(int Round, SectorTrack Track, int PhysCyl, IReadOnlyList<int> New, int MissingAll, string How);

/// <summary>
///   Liest fehlende Sektoren mit wechselnden Kopfbewegungen erneut, bis nichts mehr fehlt –
///   und kann beim nächsten Erscheinen des Datenträgers da weitermachen, wo es stehen blieb.
/// </summary>
public sealed class DiskRescue
{
	public const int Rounds = 12;
	const int HopelessRounds = 4;

	public SectorFormat Format { get; }

	/// <summary>Vollständig, sobald Missing 0 ist.</summary>
	public IReadOnlyDictionary<(int Cyl, int Head), SectorTrack> Tracks => _tracks;

	readonly Dictionary<(int, int), SectorTrack> _tracks = new();

	/// <summary>Spuren, die laut Röntgenbefund leer sind und bei der Nachlese übersprungen werden.</summary>
	readonly HashSet<(int, int)> _own = new();

	DiskRescue(SectorFormat f) => Format = f;

	public int Missing => _tracks.Values.Sum(t => t.Missing.Count);
	public int Rescued => _tracks.Values.Sum(t => t.Rescued.Count);
	public int Total => _tracks.Values.Sum(t => t.Expected);

	public List<SectorTrack> Open
		=> Format.Tracks().Select(k => _tracks[k]).Where(t => !t.Complete && !_own.Contains((t.Cyl, t.Head))).ToList();

	/// <summary>Rohabbild des Datenträgers; .atr wird um den Kopf vervollständigt.</summary>
	public byte[] Image()
	{
		var raw = Format.Image(_tracks);
		return Format.Ext == ".atr" ? AtrImage.Wrap(raw, 128) : raw;
	}

	/// <summary>
	///   Erkennt das Format aus den vorhandenen Flusskopien (fehlende Spuren liest readMissing)
	///   und wertet je Spur alle Kopien aus; null, wenn kein Format erkannt wird.
	/// </summary>
	public static DiskRescue? From(IReadOnlyDictionary<(int Cyl, int Head), List<PackedFlux>> flux, XrayDisk? look,
		bool fortyTrack, bool drive525, Func<int, int, FluxTrack> readMissing)
	{
		// Detection uses the first stored copy of a track and reads from the device only when none
		// is stored.
		var f = SectorFormat.Detect(
			(c, h) => flux.TryGetValue((c, h), out var v) && v.Count > 0 ? v[0].Unpack() : readMissing(c, h),
			fortyTrack, drive525);
		if (f == null)
			return null;
		var d = new DiskRescue(f);
		foreach (var (c, h) in f.Tracks())
			d._tracks[(c, h)] = f.NewTrack(c, h);
		// Die Spuren sind voneinander unabhängig und werden nebeneinander ausgewertet.
		System.Threading.Tasks.Parallel.ForEach(d._tracks.Values,
			new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
			t =>
			{
				// Copies are keyed by physical cylinder, tracks by logical cylinder.
				if (!flux.TryGetValue((f.Physical(t.Cyl), t.Head), out var copies))
					return;
				foreach (var c in copies)
				{
					// Once complete, the remaining copies are not unpacked.
					if (t.Complete)
						break;
					t.Add(c.Unpack(), false);
				}
			});
		// Spuren ohne Sektoren, die das Röntgenbild als formatiert, leer und ohne schwache Stellen zeigt,
		// werden bei der Nachlese übersprungen.
		if (look != null)
			foreach (var t in d._tracks.Values.Where(t => t.Found == 0))
			{
				var x = look.Tracks.FirstOrDefault(x => x.Cyl == f.Physical(t.Cyl) && x.Head == t.Head);
				if (x != null && !x.Unformatted && x.SectorsTotal == 0 && x.Weak.Sum(w => w.End - w.Start) < 0.05)
					d._own.Add((t.Cyl, t.Head));
			}
		return d;
	}

	/// <summary>
	///   Ist der Datenträger im Laufwerk noch derselbe wie der, von dem dieser Verlauf stammt?
	///   Nur über Spuren, die schon vollständig vorliegen – sie würden Block für Block übereinstimmen.
	/// </summary>
	public bool SameDisk(IFluxDevice dev)
	{
		// Takes the two complete tracks with the most distinct byte values, so uniform fill tracks
		// cannot make different disks match. With no complete track, the result is true.
		var done = _tracks.Values.Where(t => t.Complete)
			.Select(t => (t, v: t.Bytes()))
			.OrderByDescending(x => x.v.Distinct().Count())
			.Take(2).ToList();
		foreach (var (old, ov) in done)
		{
			// Dieselbe Spur von der eingelegten Scheibe lesen und vergleichen.
			var t = Format.NewTrack(old.Cyl, old.Head);
			// At most three reads of 3 revolutions each. A track still incomplete counts as a
			// different disk.
			for (int i = 0; i < 3 && !t.Complete; i++)
			{
				dev.SeekTo(Format.Physical(old.Cyl), old.Head);
				t.Add(dev.ReadTrack(3), false);
			}
			if (!t.Complete || !t.Bytes().AsSpan().SequenceEqual(ov))
				return false;
		}
		return true;
	}

	/// <summary>
	///   Liest die offenen Spuren (oder nur die angegebene) in bis zu Rounds Runden nach;
	///   jede Runde fährt den Kopf anders an.
	/// </summary>
	public bool Run(IFluxDevice dev, bool fortyTrack, bool densityLine, bool? density, (int Cyl, int Head)? only,
		Action<RescueStep> step, Func<bool> cancel)
	{
		// Eine Runde ist ein Umlauf über alle noch offenen Spuren.
		for (int round = 1; round <= Rounds; round++)
		{
			var todo = only is { } o ? new List<SectorTrack> { _tracks[o] }.Where(t => !t.Complete).ToList() : Open;
			// After HopelessRounds rounds, tracks that never yielded a sector are dropped unless a
			// single track was asked for.
			todo.RemoveAll(t => only == null && round > HopelessRounds && t.Found == 0);
			if (todo.Count == 0)
				break;
			foreach (var t in todo)
			{
				if (cancel())
					return false;
				int p = Format.Physical(t.Cyl);
				// Upper seek limit for the moves below.
				int hi = fortyTrack ? 41 : 82;
				int phys = p;
				// Modes cycle 0 to 5, so rounds 7 to 12 repeat the moves of rounds 1 to 6.
				int mode = (round - 1) % 6;
				string how;
				switch (mode)
				{
					case 0: dev.SeekTo(Math.Max(0, p - 4), 0); how = Loc.Tr("Kopf von außen angefahren"); break;
					case 1: dev.SeekTo(Math.Min(hi, p + 4), 0); how = Loc.Tr("Kopf von innen angefahren"); break;
					case 2: dev.SeekTo(0, 0); how = Loc.Tr("Kopf neu ausgerichtet (Spur 0)"); break;
					case 3:
						for (int i = 0; i < 3; i++)
						{
							dev.SeekTo(Math.Max(0, p - 8), 0);
							dev.SeekTo(Math.Min(hi, p + 8), 0);
						}
						how = Loc.Tr("Kopf über die Stelle bewegt"); break;
					case 4 when densityLine:
						dev.SetPin(2, !(density ?? false));
						how = Loc.Tr("andere Stellung der Dichte-Leitung");
						break;
					case 5 when Format.Step == 2:
						// Only when every physical track is stepped over: rounds up to 6 read one
						// track inward; later rounds read one track outward, except at track 0.
						phys = p + (round > 6 && p > 0 ? -1 : 1); how = Loc.Tr("Kopf neben der Spurmitte");
						break;
					// This also takes mode 4 without a density line (step from p-1) and mode 5
					// without step 2 (step from p+1).
					default:
						dev.SeekTo(mode == 4 ? Math.Max(0, p - 1) : Math.Min(hi, p + 1), 0);
						how = Loc.Tr("mehr Umdrehungen");
						break;
				}
				dev.SeekTo(phys, t.Head);
				// The rougher moves (modes 3 to 5) read 8 revolutions instead of 5.
				var flux = dev.ReadTrack(mode >= 3 ? 8 : 5);
				// Puts the density pin back to the given setting (false when none) before the next
				// track.
				if (mode == 4 && densityLine)
					dev.SetPin(2, density ?? false);
				var added = t.Add(flux, true);
				// A track the X-ray marked empty joins the re-reads again once it gives sectors.
				if (added.Count > 0)
					_own.Remove((t.Cyl, t.Head));
				step(new RescueStep(round, t, p, added, Missing, how));
			}
		}
		return only is { } w ? _tracks[w].Complete : Missing == 0;
	}
}
