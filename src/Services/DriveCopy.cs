/*
 * Copies a floppy disk track by track from a source drive to a target drive, either as decoded MFM
 * sectors (Mfm) or as raw flux (Raw). Both entry points open the two sides through Devices and
 * measure each drive's rotation time with Prepare. They then hand a read callback and a write
 * callback to Run, which alternates them on one shared device or overlaps them on two. Device
 * failures on either side are wrapped by OnSide into DeviceError, which names the side and the
 * drive and adds a hint. Progress is reported for each phase and once more with Step.Done per
 * track, and the percentage never exceeds 99.
 */
using System.Collections.Concurrent;
using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Kopie von Laufwerk zu Laufwerk: jede Spur wird vom Quelllaufwerk gelesen und auf dem
/// Zielgerät gelöscht, geschrieben und gegebenenfalls geprüft. Hängen beide Laufwerke an
/// verschiedenen Geräten, wird gleichzeitig gelesen und geschrieben; an einem gemeinsamen
/// Gerät wird vor jedem Zugriff auf das jeweilige Laufwerk umgeschaltet.
/// </summary>
public static class DriveCopy
{
    /// <summary>
    /// Port "VIRTUAL" marks a file-backed test drive, which Open cannot create without a Path.
    /// Density "low" or "high" sets pin 2 on selection, and any other value leaves the pin alone.
    /// Label, if set, replaces the generated display text.
    /// </summary>
    public sealed record Unit(string Port, string Drive, string Density, string? Path = null,
                              string? Label = null)
    { public bool Virtual => Port == "VIRTUAL"; }

    public enum Step { Read, Erase, Write, Verify, Done }

    /// <summary>
    /// Line, Ok, Empty and Detail are only filled on the Step.Done report. Empty is set only by
    /// Raw, for tracks without flux.
    /// </summary>
    public sealed record Progress(int Cyl, int Head, double Pct, Step Step,
                                  string? Line = null,
                                  bool Ok = true, bool Empty = false,
                                  string? Detail = null);

    /// <summary>
    /// Fehler eines Geräts während der Kopie; nennt das Laufwerk, die Meldung des Geräts
    /// und einen fertigen Hinweistext.
    /// </summary>
    public sealed class DeviceError : Exception
    {
        public bool IsSource { get; }
        public string Drive { get; }
        public string DeviceMessage { get; }
        public string Hint { get; }

        /// <summary>
        /// IsSource picks the "Quelle" or "Ziel" prefix of the exception message, while
        /// DeviceMessage keeps the device's own text unprefixed.
        /// </summary>
        public DeviceError(bool isSource, string drive, string message, string hint)
            : base((isSource ? "Quelle " : "Ziel ") + drive + ": " + message)
        {
            IsSource = isSource; Drive = drive; DeviceMessage = message; Hint = hint;
        }
    }

    /// <summary>
    /// The hint is chosen by the start of the device message. A message matching none of the three
    /// prefixes gets an empty hint.
    /// </summary>
    private static Exception Explain(Unit u, bool source, Exception ex)
    {
        var msg = ex.Message;
        var hint =
            msg.StartsWith("Spur 0 nicht gefunden", StringComparison.Ordinal)
                ? "Das Laufwerk antwortet nicht. Ist an diesem Greaseweazle ein Laufwerk mit "
                  + "dieser Kennung angeschlossen (A = Stecker hinter dem Kabeldreher, "
                  + "B = davor) und hat es Strom? Sonst ein anderes Laufwerk wählen."
                : msg.StartsWith("Kein Indexsignal", StringComparison.Ordinal)
                    ? "Ist dort eine Diskette eingelegt?"
                    : msg.StartsWith("Die Diskette ist schreibgeschützt", StringComparison.Ordinal)
                        ? "Schreibschutz der Zieldiskette öffnen."
                        : "";
        return new DeviceError(source, u.Label ?? DevText(u), msg, hint);
    }

    /// <summary>
    /// A DeviceError is rethrown unchanged, so nested OnSide calls do not wrap it twice. Exception
    /// types not listed, such as the InvalidOperationException from Open, pass through unwrapped.
    /// </summary>
    private static T OnSide<T>(Unit u, bool source, Func<T> f)
    {
        try
        { return f(); }
        catch (DeviceError)
        { throw; }
        catch (GreaseweazleException ex)
        { throw Explain(u, source, ex); }
        catch (IOException ex)
        { throw Explain(u, source, ex); }
        catch (UnauthorizedAccessException ex)
        { throw Explain(u, source, ex); }
    }

    /// <summary>
    /// Any phase other than Erase and Write is reported as Verify.
    /// </summary>
    private static Step Of(MfmWriter.Phase p) => p switch
    {
        MfmWriter.Phase.Erase => Step.Erase,
        MfmWriter.Phase.Write => Step.Write,
        _ => Step.Verify,
    };

    /// <summary>
    /// reverse and hard only configure a Greaseweazle; the virtual device ignores them.
    /// </summary>
    private static IFluxDevice Open(Unit u, bool reverse, bool hard) => u.Virtual
        ? new VirtualFluxDevice(u.Path ?? throw new InvalidOperationException("Virtuelles Testlaufwerk ohne Datei."))
        : new Greaseweazle(u.Port) { ReverseRead = reverse, HardSectored = hard };

    /// <summary>
    /// Converts seconds per revolution to rpm, e.g. 0.2 s gives 300.0 U/min.
    /// </summary>
    private static string Rpm(double rev) => $"{60.0 / rev:0.0} U/min";

    private static string DevText(Unit u) => u.Label ?? (u.Virtual ? "virtuelles Testlaufwerk" : u.Port + " · Laufwerk " + u.Drive);

    // An einem gemeinsamen Gerät wird abwechselnd gelesen und geschrieben. An zwei Geräten
    // liest ein eigener Thread die nächste Spur voraus, während die vorige geschrieben wird.
    private static void Run<T>(Devices d, int count, Func<int, int> next,
        Func<int, T> read, Action<int, T> write, Func<bool> cancel)
    {
        if (d.Shared)
        {
            // A negative index from next ends the loop. cancel is checked before each read, so a
            // cancelled run never leaves a track read but unwritten.
            for (var i = 0; i >= 0 && i < count; i = next(i))
            {
                if (cancel()) return;
                var g = read(i);
                write(i, g);
            }
            return;
        }
        // Bricht die Schreibschleife ab, muss der vorauslesende Thread an seiner nächsten
        // Spur oder am blockierten Add aufhören.
        using var cts = new CancellationTokenSource();
        // Capacity 1 keeps the reader at most one finished track ahead: Add blocks until the
        // writer has taken the previous track.
        using var q = new BlockingCollection<(int I, T G)>(1);
        Exception? readErr = null;
        // The producer never faults its task. It stores the error in readErr, and its finally call
        // to CompleteAdding lets the consumer's enumeration end.
        var producer = Task.Run(() =>
        {
            try
            {
                for (var i = 0; i >= 0 && i < count; i = next(i))
                {
                    if (cancel() || cts.IsCancellationRequested) break;
                    // Passing the token makes a blocked Add throw OperationCanceledException once
                    // the writer side cancels.
                    q.Add((i, read(i)), cts.Token);
                }
            }
            catch (OperationCanceledException) { /* der Schreiber ist abgebrochen und baut ab */ }
            catch (Exception ex) { readErr = ex; }
            finally { q.CompleteAdding(); }
        });
        try
        {
            foreach (var (i, g) in q.GetConsumingEnumerable())
            {
                if (cancel()) break;
                write(i, g);
            }
        }
        finally
        {
            // This runs even when write throws, so the reader stops and has left the device before
            // Run returns. In that case the write exception propagates and any read error is
            // dropped.
            cts.Cancel();
            try { producer.Wait(); } catch { }
        }
        // Ein Lesefehler des vorauslesenden Threads wird weitergereicht, statt wie ein
        // reguläres Ende der Schleife auszusehen.
        if (readErr != null) throw readErr;
    }

    /// <summary>Kopiert eine MFM-Diskette spurweise; liefert die gelesenen Spuren und
    /// die Ergebnisse der Schreibvorgänge.</summary>
    public static (List<MfmTrackResult> Reads, List<MfmWriteResult> Writes) Mfm(Unit src, Unit dst,
        MfmFormat f, MfmDisk.Options ro, MfmWriter.Options wo,
        Action<Progress> progress, Action<string> log, Func<bool> cancel)
    {
        var reads = new List<MfmTrackResult>();
        var writes = new List<MfmWriteResult>();
        // The buffer has room for f.MaxExtraCyls cylinders beyond the format, for the extra
        // cylinders the boot sector may announce.
        var img = new byte[(f.Cyls + f.MaxExtraCyls) * f.Heads * f.TrackBytes];
        using var d = new Devices(src, dst, ro.Reverse, ro.HardSectors);
        // The nominal revolution comes from the format's speed, e.g. 300 rpm gives 0.2 s.
        var (srcRev, dstRev) = d.Prepare(60.0 / f.Rpm);
        log($"Quelle {DevText(src)}: {Rpm(srcRev)} · Ziel {DevText(dst)}: {Rpm(dstRev)}"
            + (d.Shared ? "" : " · zwei Geräte: lesen und schreiben gleichzeitig"));
        var list = new List<(int C, int H)>();
        for (var c = 0; c < f.Cyls; c++)
            for (var h = 0; h < f.Heads; h++)
                if (wo.Only == null || wo.Only.Contains((c, h))) list.Add((c, h));
        // With every track filtered out by wo.Only, nothing is copied, but both drives have
        // already been measured.
        if (list.Count == 0) return (reads, writes);
        // Nennt der Bootsektor mehr Zylinder als das Format, werden die übrigen
        // nach der letzten Spur von Zylinder 0 an die Liste angehängt.
        var extraFrom = list.Count;
        // gate guards list, reads and done. In two-device mode, next and read run on the reader
        // thread while write and Pct run on the caller's thread.
        object gate = new();
        var done = 0;
        // The count is unbounded because list can grow; the copy ends only when next returns -1.
        Run(d, int.MaxValue,
            i =>
            {
                lock (gate)
                {
                    var w = list[i];
                    // next is called only after track i has been read into img, so the boot sector
                    // is available here. The list.Count check makes the extension happen once.
                    // Example: a format with 80 cylinders and a boot sector giving 82 appends
                    // cylinders 80 and 81 for every head. If wo.Only excludes the last head of
                    // cylinder 0, no extension happens.
                    if (w.C == 0 && w.H == f.Heads - 1 && list.Count == extraFrom
                        && MfmDisk.BootCyls(img, f) is { } bc && bc > f.Cyls)
                    {
                        for (var c = f.Cyls; c < bc; c++)
                            for (var h = 0; h < f.Heads; h++)
                                list.Add((c, h));
                        log($"Bootsektor: {bc} Zylinder – Zylinder {f.Cyls}–{bc - 1} werden mitkopiert.");
                    }
                    return i + 1 < list.Count ? i + 1 : -1;
                }
            },
            i =>
            {
                var (c, h) = At(i);
                progress(new Progress(c, h, Pct(), Step.Read));
                // ReadTrack decodes into img, which WriteTrack later encodes from. In two-device
                // mode the next track is read while the previous one is written.
                var r = OnSide(src, true, () => MfmDisk.ReadTrack(d.UseSrc(), f, ro, c, h, img));
                lock (gate) reads.Add(r);
                return r;
            },
            (i, w) =>
            {
                var (c, h) = At(i);
                var pct = Pct();
                var ws = OnSide(dst, false,
                    () => MfmWriter.WriteTrack(d.UseDst(), f, img, wo, c, h, dstRev,
                        p => progress(new Progress(c, h, pct, Of(p)))));
                // writes needs no lock, because only the write callback adds to it and Run calls
                // write from one thread.
                writes.Add(ws);
                lock (gate) { done++; }
                var line =
                    $"T{c}.{h}: {w.Found}/{w.Expected} Sektoren gelesen" + (w.Attempts > 1 ? $" ({w.Attempts} Versuche)" : "")
                    + (w.Missing.Count > 0 ? " · fehlt: " + string.Join(", ", w.Missing) : "")
                    + " → gelöscht, geschrieben"
                    + (!ws.Verified ? "" : ws.Ok ? " · geprüft" : " · Prüfung fehlgeschlagen (Sektor " + string.Join(", ", ws.Bad) + ")")
                    + (ws.Attempts > 1 ? $" · {ws.Attempts} Schreibversuche" : "");
                // A track counts as good only when every source sector was found and, if a verify
                // ran, it passed.
                var ok = w.Complete && (!ws.Verified || ws.Ok);
                var detail = !w.Complete
                    ? $"Quelle: {w.Missing.Count} Sektor(en) unlesbar"
                    : !ws.Verified ? "kopiert (ohne Prüfung)"
                      : ws.Ok ? "kopiert und geprüft" : "Prüfung fehlgeschlagen · Sektor " + string.Join(", ", ws.Bad);
                progress(new Progress(c, h, Pct(), Step.Done, line, ok, false, detail));
            }, cancel);
        return (reads, writes);

        // The divisor is the current list length, so the percentage can drop when extra cylinders
        // are appended.
        double Pct() { lock (gate) return Math.Min(99, done * 100.0 / list.Count); }
        (int C, int H) At(int i) { lock (gate) return list[i]; }
    }

    /// <summary>Kopiert die gewählten Spuren als Rohfluss; liefert die Ergebnisse der
    /// Schreibvorgänge.</summary>
    public static List<MfmWriteResult> Raw(Unit src, Unit dst, IReadOnlyList<ScpDisk.TrackSel> plan,
        int revs, MfmWriter.Options wo, bool reverse, bool hard,
        Action<Progress> progress, Action<string> log, Func<bool> cancel)
    {
        var writes = new List<MfmWriteResult>();
        using var d = new Devices(src, dst, reverse, hard);
        var (srcRev, dstRev) = d.Prepare(0.2);
        // The note appears when the two speeds differ by more than 3 %, e.g. 0.2 s against 0.1667
        // s (300 against 360 rpm) gives a ratio of 1.2.
        log($"Quelle {DevText(src)}: {Rpm(srcRev)} · Ziel {DevText(dst)}: {Rpm(dstRev)}"
            + (Math.Abs(srcRev / dstRev - 1) > 0.03 ? " · Flux wird auf die Drehzahl des Ziels umgerechnet" : "")
            + (d.Shared ? "" : " · zwei Geräte: lesen und schreiben gleichzeitig"));
        var todo = (wo.Only == null ? plan : plan.Where(t => wo.Only.Contains((t.Cyl, t.Head)))).ToList();
        object gate = new();
        var done = 0;
        Run(d, todo.Count, i => i + 1,
            i =>
            {
                var t = todo[i];
                progress(new Progress(t.Cyl, t.Head, Pct(), Step.Read));
                // The drive is seeked to the physical position, while the image is labelled with
                // the logical cylinder and head. At least two revolutions are always read.
                var fl = OnSide(src, true, () => { var gw = d.UseSrc(); gw.SeekTo(t.PhysCyl, t.PhysHead); return gw.ReadTrack(Math.Max(2, revs)); });
                return TrackImage.FromRevolution(t.Cyl, t.Head, fl);
            },
            (i, it) =>
            {
                var t = todo[i];
                var pct = Pct();
                var (w, how) = OnSide(dst, false,
                    () => TrackImageWriter.WriteTrack(d.UseDst(), it, wo, dstRev,
                        p => progress(new Progress(t.Cyl, t.Head, pct, Of(p)))));
                writes.Add(w);
                lock (gate) { done++; }
                var line = $"T{t.Cyl}.{t.Head}: " + (it.Empty ? "leer (gelöscht oder unformatiert) → Ziel gelöscht"
                    : $"Flux gelesen ({it.Flux.Length} Flusswechsel, {Rpm(it.RevSeconds)}) → gelöscht, geschrieben"
                      + (!w.Verified ? "" : w.Ok ? " · geprüft" : " · Prüfung fehlgeschlagen")
                      + (w.Attempts > 1 ? $" · {w.Attempts} Versuche" + (how.Length == 0 ? "" : w.Ok ? $" (gelungen mit {how})" : $" (versucht: {how})") : ""));
                var detail = it.Empty ? "leer · gelöscht"
                    : !w.Verified ? "kopiert (ohne Prüfung)"
                      : w.Ok ? "kopiert und geprüft" : "Prüfung fehlgeschlagen · Spur weicht ab";
                // Empty tracks and unverified writes count as OK; only a failed verify marks the
                // track bad.
                progress(new Progress(t.Cyl, t.Head, Pct(), Step.Done,
                    line, it.Empty || !w.Verified || w.Ok, it.Empty, detail));
            }, cancel);
        return writes;

        double Pct() { lock (gate) return Math.Min(99, done * 100.0 / Math.Max(1, todo.Count)); }
    }

    /// <summary>Quell- und Zielgerät; teilen sich beide ein Gerät, wird vor jedem Zugriff
    /// das jeweilige Laufwerk ausgewählt.</summary>
    private sealed class Devices : IDisposable
    {
        public readonly IFluxDevice Src, Dst;
        public readonly bool Shared;
        private readonly Unit _src, _dst;
        /// <summary>
        /// Starts null, so the first UseSrc or UseDst on a shared device always selects its drive.
        /// </summary>
        private Unit _cur;

        public Devices(Unit src, Unit dst, bool reverse, bool hard)
        {
            _src = src; _dst = dst;
            // Only two real drives on the same port, compared case-insensitively, share a device,
            // and then Dst is the same object as Src.
            Shared = !src.Virtual && !dst.Virtual
                     && string.Equals(src.Port, dst.Port, StringComparison.OrdinalIgnoreCase);
            Src = OnSide(src, true, () => Open(src, reverse, hard));
            // If the target cannot be opened, the already opened source is disposed before the
            // error propagates.
            try { Dst = Shared ? Src : OnSide(dst, false, () => Open(dst, reverse, hard)); }
            catch { Src.Dispose(); throw; }
            try
            {
                // Separate devices keep their drive selected for the whole copy. A shared device
                // is reselected on demand by UseSrc and UseDst.
                if (!Shared)
                {
                    OnSide(src, true, () => { Select(Src, src); return 0; });
                    OnSide(dst, false, () => { Select(Dst, dst); return 0; });
                }
            }
            catch
            {
                Src.Dispose();
                if (!Shared) Dst.Dispose();
                throw;
            }
        }

        private static void Select(IFluxDevice d, Unit u)
        {
            d.SelectDrive(u.Drive);
            // "high" drives pin 2 high and "low" drives it low.
            if (u.Density is "low" or "high") d.SetPin(2, u.Density == "high");
        }

        /// <summary>
        /// A shared device reselects only when the other side was used last, so consecutive
        /// accesses to the same side cost no reselection.
        /// </summary>
        public IFluxDevice UseSrc()
            { if (Shared && !ReferenceEquals(_cur, _src)) { Select(Src, _src); _cur = _src; } return Src; }
        public IFluxDevice UseDst()
            { if (Shared && !ReferenceEquals(_cur, _dst)) { Select(Dst, _dst); _cur = _dst; } return Dst; }

        /// <summary>Messung der Umdrehungsdauer beider Laufwerke.</summary>
        public (double Src, double Dst) Prepare(double nominal)
        {
            // Both drives seek to track 0 before measuring. A drive that is missing or holds no
            // disk fails here with a DeviceError and its hint.
            var src = OnSide(_src, true,
                () => { var d = UseSrc(); d.SeekTo(0, 0); return RevOf(d, nominal); });
            var dst = OnSide(_dst, false,
                () => { var d = UseDst(); d.SeekTo(0, 0); return RevOf(d, nominal); });
            return (src, dst);
        }

        public void Dispose()
        {
            // The target is parked first, then the source, and seek errors are ignored so that the
            // motors are still switched off and the devices released. A shared device is disposed
            // only once.
            try { UseDst().SeekTo(0, 0); } catch { }
            try { UseSrc().SeekTo(0, 0); } catch { }
            Src.MotorOff(_src.Drive);
            Dst.MotorOff(_dst.Drive);
            Src.Dispose();
            if (!Shared) Dst.Dispose();
        }

        // Mittlere Umdrehungsdauer aus den Indexabständen; ohne plausible Werte der Nennwert.
        internal static double RevOf(IFluxDevice d, double nominal)
        {
            var fl = d.ReadTrack(3);
            // Each index value after the first is converted to seconds. Only values between 0.1
            // and 0.3 s, that is 200 to 600 rpm, are kept; e.g. 0.2 s corresponds to 300 rpm.
            var secs = fl.Index.Skip(1).Select(x => x / fl.SampleFreq)
                .Where(x => x > 0.1 && x < 0.3).ToList();
            // If no value falls in that range, the nominal duration is returned unchanged.
            return secs.Count > 0 ? secs.Average() : nominal;
        }
    }
}
