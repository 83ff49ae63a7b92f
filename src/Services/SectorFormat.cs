using RetroFluxer.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

public sealed class SectorFormat
{
	// Physical cylinders per logical cylinder: 2 when a 40-track disk sits in an 80-track drive.
	public int Step { get; init; } = 1;

	public required string Id { get; init; }
	public required string Ext { get; init; }
	public required int Cyls { get; init; }
	public required int Heads { get; init; }
	public bool C64 => Id is "commodore.1541" or "commodore.1571";
	public required Func<int,int,SectorTrack> NewTrack { get; init; }
	// Position of a track in the image; absent means cylinder-major order.
	private Func<int,int,int>? Order { get; init; }

	public int Physical(int cyl) => cyl * Step;
	public IEnumerable<(int Cyl,int Head)> Tracks() { for(int c=0;c<Cyls;c++) for(int h=0;h<Heads;h++) yield return (c,h); }
	/// <summary>
	/// Tracks never decoded come out as empty tracks of the right size, so the image length never
	/// depends on what was read.
	/// </summary>
	public byte[] Image(IReadOnlyDictionary<(int,int),SectorTrack> tracks) =>
		Tracks().OrderBy(t=>Order?.Invoke(t.Item1,t.Item2) ?? t.Item1*Heads+t.Item2).SelectMany(k=>(tracks.TryGetValue(k,out var s)?s:NewTrack(k.Item1,k.Item2)).Bytes()).ToArray();

	// Image suffixes of the formats described by disk definitions.
	private static readonly Dictionary<string,string> DefFormats = new()
	{
		["atari.90"]  = ".atr", ["atari.130"] = ".atr",
		["apple2.appledos.140"] = ".do", ["apple2.prodos.140"] = ".po",
		["mac.400"] = ".img", ["mac.800"] = ".img"
	};

	public static SectorFormat? Create(string id, int step = 1, int cyls = 0) =>
		id is "commodore.1541" or "commodore.1571" ? new() { Id = id, Ext = id=="commodore.1541"?".d64":".d71", Cyls=35, Heads=id=="commodore.1541"?1:2, Step = step,
			NewTrack=(c,h)=>new GcrTrack{Cyl=c,Head=h}, Order=(c,h)=>h*35+c } :
		MfmDisk.Get(id) is {} f ? new() { Id=id, Cyls=cyls>0?cyls:f.Cyls, Heads=f.Heads, Step=step,
			Ext=f.Amiga?".adf":id.StartsWith("atarist.")?".st":id=="commodore.1581"?".d81":".img", NewTrack=(c,h)=>new MfmTrack(f){Cyl=c,Head=h},
			Order=(c,h)=>c*f.Heads+MfmDisk.HeaderHead(f,h) } :
		DefFormats.TryGetValue(id, out var e) && DiskDefs.Get(id) is {} dd ? Plan(id,e,dd,step) : null;

	// Formats from disk definitions: one track per planned (cyl,head) with data, decoded by its layout or else by its codec.
	private static SectorFormat Plan(string id, string ext, DiskDef dd, int step)
	{
		// Tracks with no data are left out, so Cyls and Heads come from the largest planned
		// cylinder and head that hold data.
		var plan = DefDisk.PlanAll(dd,false,false).Where(p=>p.Bytes>0).ToDictionary(p=>(p.Cyl,p.Head));
		return new() { Id=id, Ext=ext, Cyls=plan.Keys.Max(k=>k.Item1)+1, Heads=plan.Keys.Max(k=>k.Item2)+1, Step=step,
			NewTrack=(c,h)=>plan[(c,h)] is {Layout:{} l} ? (SectorTrack)new LayoutTrack(l){Cyl=c,Head=h} : new CodecTrack(plan[(c,h)].NewCodec()){Cyl=c,Head=h} };
	}

	// Detection: read the probe tracks, try each plausible format, keep the one with most good sectors (then fewest bad).
	// Returns null if nothing works.
	public static SectorFormat? Detect(Func<int,int,FluxTrack?> read, bool fortyTrack, bool drive525)
	{
		int[] cyls = fortyTrack ? ProbeCyls40 : ProbeCyls80;
		var flux = new Dictionary<(int,int),FluxTrack>();
		foreach(int cy in cyls) foreach(int h in new[]{0,1}) if(read(cy,h) is {} t) flux[(cy,h)]=t;

		// Which stream encodings are present: each scorer only runs where it can possibly find sectors.
		var enc = flux.Select(kv => DiskXray.Analyze(kv.Value,kv.Key.Item1,kv.Key.Item2))
			.Where(x=>x.Encoding!="").GroupBy(x=>x.Encoding).OrderByDescending(g=>g.Sum(x=>x.SectorsTotal)).Select(g=>g.Key).ToList();
		(int good,int bad,SectorFormat)? best=null;
		foreach(string e in enc) foreach(string id in e switch
		{
			"AmigaDOS" => [drive525 ? "amiga.amigados_525" : "amiga.amigados", "amiga.amigados_hd"],
			"IBM-MFM"  => MfmDisk.Formats.Where(f=>!f.Amiga).Select(f=>f.Id).Append("atari.130").ToArray(),
			"IBM-FM"   => ["atari.90"],
			"CBM-GCR"  => ["commodore.1541","commodore.1571"],
			"Apple-GCR" => ["apple2.appledos.140"],
			"Macintosh-GCR" => ["mac.400","mac.800"],
			_ => []
		}) foreach(int s in fortyTrack ? new[]{1} : new[]{1,2}) if(Create(id,s) is {} f && (f.Cyls>42?s==1:fortyTrack||s==2))
		{
			int gd=0,bd=0;
			// Only cylinders on the step grid count: with Step 2 cylinder 34 is scored as logical
			// 17 and cylinder 17 is skipped, and probes beyond the format's heads or cylinders are
			// ignored.
			foreach(var((cy,h),t) in flux) { if(cy%s!=0||h>=f.Heads||cy/s>=f.Cyls) continue; var tr=f.NewTrack(cy/s,h); tr.Add(t,false); gd+=tr.Found; bd+=tr.Missing.Count; }
			// A format wins on more good sectors; on a tie it wins only with fewer missing ones
			// and a nonzero count, so the first format tried keeps equal scores.
			if(gd>(best?.good??0)||(gd==best?.good&&gd>0&&bd<(best?.bad??9))) best=(gd,bd,f);
		}
		// Fewer than a third of the expected sectors found means no format is trusted: 10 good
		// against 25 missing gives 30 < 35, so null.
		if(best is null||best.Value.good==0||best.Value.good*3<best.Value.good+best.Value.bad) return null;
		var chosen = best.Value.Item3;
		// The boot sector of track 0 says what the disk really is.
		if(chosen.Id=="apple2.appledos.140") return AppleOrder(chosen,flux);
		if(MfmDisk.Get(chosen.Id) is {} m && !m.Amiga && flux.TryGetValue((0,0),out var t0)) return ByBootSector(chosen,m,t0);
		return chosen;
	}

	private static SectorFormat? ByBootSector(SectorFormat f, MfmFormat m, FluxTrack t0)
	{
		if(f.Id=="commodore.1581"||m.RateKbps>300) return f;
		// Without the boot sector the detected geometry stands.
		var tr=f.NewTrack(0,0); tr.Add(t0,false); if(tr.Missing.Contains(m.FirstSector)) return f; // need the boot sector
		byte[] b=tr.Bytes();
		// A BIOS parameter block counts only with 512 bytes per sector, a total sector count equal
		// to this geometry's, and 1 or 2 heads.
		static bool Bpb(byte[] b, int secs) => b[11]+b[12]*256==512 && b[24]+b[25]*256==secs && b[26] is 1 or 2;
		int sides= Bpb(b,m.Secs)? Math.Min((int)b[26],m.Heads) : m.Heads;
		if(m.Cyls==40) return Create(m.Secs==9? sides==1?"ibm.180":"ibm.360" : sides==1?"ibm.160":"ibm.320",f.Step)??f;
		// A jump opcode or the 55 AA signature, two sides and 9 or 10 sectors marks a PC disk;
		// otherwise the size names an Atari ST format, e.g. 9 sectors × 2 sides × 40 =
		// "atarist.720".
		bool pc360 = (b[0]==0xEB&&b[2]==0x90||b[510]==0x55&&b[511]==0xAA)&&sides==2 && m.Secs is 9 or 10;
		string id0 = pc360?m.Secs==9?"ibm.720":"ibm.800":"atarist."+(m.Secs*sides*40);
		// The cylinder count comes from the boot sector when it gives one, otherwise from the
		// format's default.
		return MfmDisk.Get(id0) is {} mid ? Create(id0,f.Step,MfmDisk.BootCyls(b[..32],mid)??mid.Cyls)??f : f;
	}

	// A ProDOS volume directory header in block 2 means the disk is in ProDOS sector order.
	private static SectorFormat? AppleOrder(SectorFormat dos, IReadOnlyDictionary<(int,int),FluxTrack> flux)
	{
		if(Create("apple2.prodos.140",dos.Step)is not {} pro||!flux.TryGetValue((0,0),out var t0)) return dos;
		var tr=pro.NewTrack(0,0); tr.Add(t0,false); byte[] b=tr.Bytes();
		// Block 2 sits at offset 1024 in ProDOS order; a zero previous-block pointer and storage
		// type 15 with a nonzero name length mark the volume directory header.
		return b.Length>=1536 && b[1024]==0 && b[1025]==0 && b[1028]>>4==15 && (b[1028]&15)>0 ? pro : dos;
	}

	public static readonly int[] ProbeCyls80 = [0, 2, 10, 34, 68]; // fast reject + 80-track coverage
	public static readonly int[] ProbeCyls40 = [0, 1, 5, 17, 34];  // spread across a 40-track floppy's radius

	// MFM track (PC, Atari ST, Amiga, 1581). Outside rescue the plain decoder fills it; otherwise sectors are candidates
	// that must be seen at least twice and beat every rival by two votes, and in rescue mode bit votes over the raw
	// sectors can add a candidate too.
	private sealed class MfmTrack(MfmFormat fmt) : SectorTrack
	{
		private readonly Dictionary<int,byte[]> _d = new();
		private readonly Dictionary<int,List<Candidate>> _maybe = new();
		private readonly Dictionary<int,BitVote> _votes = new();

		private int First => fmt.Amiga ? 0 : fmt.FirstSector;
		public override int Expected => fmt.Secs;
		protected override IReadOnlyList<int> FindMissing() => Enumerable.Range(First,fmt.Secs).Where(s=>!_d.ContainsKey(s)).ToList();

		protected override void Decode(FluxTrack t, PllSetting p, bool rescue)
		{
			var opt = new MfmDisk.Options(2,3,0,1,false,0,0,"auto",p.Period,p.Phase,p.LowpassUs,false,false);
			// Bit voting runs only once per read, on the normal PLL setting, because the other
			// settings reread the same flux.
			bool vote = rescue && p == PllSetting.Normal;
			if(!fmt.Amiga && !rescue)
			{
				foreach(var(s,data) in MfmDisk.DecodeTrack(t,fmt,Cyl,Head,opt)) _d.TryAdd(s,data);
				return;
			}
			var raw = MfmDisk.RawSectors(t,fmt,Cyl,Head,opt).Where(x=>!_d.ContainsKey(x.Item1)&&x.Item1>=First&&x.Item1<First+fmt.Secs).ToList();
			foreach(var sec in raw.Select(x=>(x.Item1,MfmDisk.CheckRaw(x.Item2,fmt))).Where(x=>x.Item2!=null).GroupBy(x=>x.Item1))
				foreach(var same in sec.GroupBy(x=>Convert.ToHexString(x.Item2!)))
					Propose(sec.Key,same.First().Item2!,same.Count());
			if(!vote) return;
			foreach(var(s,bits) in raw) { if(!_votes.TryGetValue(s,out var v)) _votes[s]=v=new BitVote(); v.Add(bits); }
			foreach(var(s,v) in _votes) if(!_d.ContainsKey(s) && v.Solve(b=>MfmDisk.CheckRaw(b,fmt)) is {} data) Propose(s,data,1);
			// Vote state for sectors already decided is dropped so it no longer costs time or
			// proposes.
			foreach(int s in _d.Keys) _votes.Remove(s);
		}

		private void Propose(int sector, byte[] data, int times)
		{
			if(!_maybe.TryGetValue(sector,out var list)) _maybe[sector]=list=new List<Candidate>();
			var c = list.FirstOrDefault(x=>x.Data.AsSpan().SequenceEqual(data));
			if(c is null) list.Add(c=new Candidate{Data=data,Read=Reads});
			// On the first proposal in a new read the earlier votes move into Before, so one read
			// counts once, as the largest count it ever gave.
			if(c.Read!=Reads) { c.Before+=c.Cur; c.Cur=0; c.Read=Reads; }
			c.Cur=Math.Max(c.Cur,times);
			int rival = list.Where(x=>x!=c).Select(x=>x.Votes).DefaultIfEmpty(0).Max();
			// Accepted when seen at least twice and either unopposed or ahead of the strongest
			// rival by two votes.
			if(c.Votes>=2 && (c.Votes>rival+1||rival==0)) { _d[sector]=c.Data; _maybe.Remove(sector); }
		}

		public override byte[] Bytes()
		{
			var a = new byte[fmt.TrackBytes];
			// Sectors go in slot order from the first sector number: sector First+3 lands at 3 ×
			// Bps.
			foreach(var(s,data) in _d) data.CopyTo(a,(s-First)*fmt.Bps);
			return a;
		}

		private sealed class Candidate
		{
			public required byte[] Data;
			public int Before;
			public int Cur;
			public int Read;
			public int Votes => Before + Cur;
		}
	}

	// Track of a disk definition with an IBM sector layout.
	private sealed class LayoutTrack(IbmLayout layout) : SectorTrack
	{
		private readonly Dictionary<int,byte[]> _d = new();

		public override int Expected => layout.Sectors.Count;
		protected override IReadOnlyList<int> FindMissing() => layout.ByR.Select(s=>s.R).Where(r=>!_d.ContainsKey(r)).ToList();

		protected override void Decode(FluxTrack t, PllSetting p, bool rescue)
		{
			foreach(var(r,data) in DefDisk.DecodeTrack(t,layout,Cyl,new DefDisk.Options(2,3,0,1,false,0,0,"auto",false,true,false,true,p.Period,p.Phase,p.LowpassUs,null,false,null,false,false,false)))
				_d.TryAdd(r,data);
		}

		public override byte[] Bytes()
		{
			var a = new byte[layout.ImageBytes];
			layout.ToImage(_d,a,0);
			return a;
		}
	}

	// Track of a disk definition decoded by its own codec (Apple, Mac GCR).
	private sealed class CodecTrack(TrackCodec codec) : SectorTrack
	{
		public override int Expected => codec.Sectors;
		protected override IReadOnlyList<int> FindMissing() => codec.MissingIds.ToList();
		protected override void Decode(FluxTrack t, PllSetting p, bool rescue) => codec.DecodeFlux(t,p.Period,p.Phase,p.LowpassUs);
		public override byte[] Bytes() => codec.GetImage();
	}

	// Commodore GCR track. With several revolutions each one is decoded alone and a sector is taken once two agree.
	private sealed class GcrTrack : SectorTrack
	{
		private readonly Dictionary<int,byte[]> _d = new();
		private readonly Dictionary<int,List<byte[]>> _maybe = new();

		/// <summary>
		/// Commodore tracks count from 1.
		/// </summary>
		private int Track => Cyl + 1;
		public override int Expected => G64.StandardSectors(Track);
		protected override IReadOnlyList<int> FindMissing() => Enumerable.Range(0,Expected).Where(s=>!_d.ContainsKey(s)).ToList();

		protected override void Decode(FluxTrack t, PllSetting p, bool rescue)
		{
			// Fewer than three index entries means at most one whole revolution, so the read is
			// decoded as a whole with no agreement needed.
			if(t.Index.Count<3)
			{
				foreach(var(s,data) in Sectors(t)) _d.TryAdd(s,data);
				return;
			}
			if(p!=PllSetting.Normal) return;
			for(int r=0;r+1<t.Index.Count;r++)
				foreach(var(s,data) in Sectors(Revolution(t,r)))
				{
					if(_d.ContainsKey(s)) continue;
					if(!_maybe.TryGetValue(s,out var seen)) _maybe[s]=seen=new List<byte[]>();
					// A sector is accepted on its second identical copy; a different copy becomes
					// a rival and waits for its own match.
					if(seen.Any(x=>x.AsSpan().SequenceEqual(data))) _d[s]=data; else seen.Add(data);
				}
		}

		private Dictionary<int,byte[]> Sectors(FluxTrack t)
		{
			var read = C64Flux.Analyze(t,Cyl*2,-1);
			if(!read.HasData) return new Dictionary<int,byte[]>();
			var (trk,secs) = G64.AnalyzeTrack(Cyl*2,read.Data,read.Zone);
			// The header must name this track (side 1 of a 1571 counts as tracks 36 to 70);
			// otherwise a track from a misstepped head would be taken for this one.
			if(trk.HeaderTrack!=Track+Head*35) return new Dictionary<int,byte[]>();
			return secs.Where(x=>x.Key<Expected).ToDictionary(x=>x.Key,x=>x.Value);
		}

		// One revolution cut out of a multi-revolution read, looped once so a sector across the index is still whole.
		private static FluxTrack Revolution(FluxTrack t, int r)
		{
			// Index entries are revolution lengths in samples, so the start of revolution r is the
			// sum of the first r+1 entries; entry 0 is the lead-in before the first index.
			long start = t.Index.Take(r+1).Sum();
			long len = t.Index[r+1];
			long pos = 0, last = start;
			var rev = new List<int>();
			foreach(int f in t.Flux)
			{
				pos+=f;
				if(pos<=start) continue;
				if(pos>start+len) break;
				rev.Add((int)(pos-last));
				last=pos;
			}
			if(rev.Count==0) return new FluxTrack{Flux=new List<int>(),Index=new List<long>{0,len},SampleFreq=t.SampleFreq};
			var looped = new List<int>(rev.Count*2+1);
			looped.AddRange(rev);
			// The wrap interval joins the tail of this revolution, from the last transition to the
			// index, with the first interval of the revolution, so the flux repeats seamlessly
			// after the index.
			looped.Add((int)(start+len-last)+rev[0]);
			looped.AddRange(rev.Skip(1));
			// The index list holds the revolution length twice, so the decoder sees one full
			// revolution starting at zero followed by its repeat.
			return new FluxTrack{Flux=looped,Index=new List<long>{0,len,len},SampleFreq=t.SampleFreq};
		}

		public override byte[] Bytes()
		{
			var a = new byte[Expected*256];
			foreach(var(s,data) in _d) data.CopyTo(a,s*256);
			return a;
		}
	}
}
