/*
 * Reads a PC or Atari ST floppy by probing its format, reusing the flux captured during detection,
 * then reading only the tracks still needed and building a sector image from them. Read lets
 * FormatProbe identify the format first, may switch a 1.44 MB result to DMF through Dmf, and
 * answers every other kind of format with a message only. Tracks are fetched in rounds: cylinder 0
 * of each head first, then whatever DirectoryWalker.AtariMissing reports from the image assembled
 * so far, until nothing is pending. The finally block seeks to track 0 and releases the device on
 * success, cancel or exception.
 */
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>Liest eine PC- oder Atari-ST-Diskette sektorweise und liefert ihr Bild, wenn der Bootsektor ein FAT-Dateisystem zeigt.</summary>
public sealed class PcDirectory(IFluxDevice dev, ProbeDrive d)
{
    /// <summary>
    /// Outcome of Read; Image stays null when the disk is empty, unknown, not PC or ST, or has no
    /// readable FAT boot sector, and Message then says why.
    /// </summary>
    public sealed class Result
    {
        public SectorFormat Format;
        public byte[] Image;
        /// <summary>
        /// Number of tracks still incomplete after all Tries attempts.
        /// </summary>
        public int Bad;
        public string Message = "";

        /// <summary>Je gelesener Spur (Zylinder, Kopf), ob alle Sektoren gelesen wurden.</summary>
        public Dictionary<(int Physical, int Head), bool> Tracks = [];
    }

    /// <summary>Leseversuche je fehlender Spur.</summary>
    private const int Tries = 4;

    /// <summary>Fährt vor und nach dem Lesen auf Spur 0; liefert null bei Abbruch.</summary>
    public Result Read(Action<SectorFormat, int, int> status, Func<bool> cancel)
    {
        var result = new Result();
        try
        {
            dev.SelectDrive(d.Drive);
            dev.SeekTo(0, 0);
            var detect = FormatProbe.Detect(dev, d, cancel, true);
            if (cancel()) return null;
            var format = detect.Format;
            if (format is null)
            {
                // Kein Format erkannt: leer oder unbekannt.
                var guess = new FormatResult();
                FormatCheck.Guess(guess, detect);
                result.Message = guess.Verdict == FormatVerdict.Empty
                    ? Loc.Tr("Die Diskette ist leer oder unformatiert.")
                    : Loc.Tr("Kein bekanntes PC-Format – eigenes Format, Kopierschutz oder beschädigt. Zum Sichern RAW Kopie bzw. SCP nutzen.");
                return result;
            }
            format = Dmf(format, detect);
            result.Format = format;
            // Nur PC- und Atari-ST-Formate werden hier gelesen.
            if (!format.Id.StartsWith("ibm.")
                && !format.Id.StartsWith("atarist."))
            {
                result.Message = Loc.TrF($"Das ist keine PC-Diskette, sondern {SeriesBackup.FormatName(format)}. Bitte oben den passenden Bereich wählen.");
                return result;
            }

            // Schon bei der Erkennung gelesene Spuren werden übernommen.
            var tracks = new Dictionary<(int, int), SectorTrack>();
            foreach (var ((physical, head), flux) in detect.Flux)
            {
                // Detection flux is keyed by physical cylinder; with Step 2, physical 4 becomes
                // cylinder 2 and physical 3 is skipped, as are heads or cylinders beyond the
                // format.
                if (physical % format.Step != 0 || head >= format.Heads || physical / format.Step >= format.Cyls)
                    continue;
                var track = format.NewTrack(physical / format.Step, head);
                track.Add(flux, false);
                tracks[(physical / format.Step, head)] = track;
            }
            // Flat index cyl * Heads + head; with Heads 2, cylinder 2 head 1 gives 5.
            var have = new bool[format.Cyls * format.Heads];
            foreach (var ((cyl, head), track) in tracks)
                have[cyl * format.Heads + head] = track.Complete;
            // The first round covers only cylinder 0 of each head, indices 0 to Heads - 1, minus
            // those detection already completed.
            var pending = Enumerable.Range(0, format.Heads).Where(t => !have[t]).ToList();
            byte[] data;
            do
            {
                foreach (var key in pending)
                {
                    var cyl = key / format.Heads;
                    var head = key % format.Heads;
                    if (!tracks.TryGetValue((cyl, head), out var track))
                        tracks[(cyl, head)] = track = format.NewTrack(cyl, head);
                    // Cancel is checked before each device access, and only the last attempt
                    // passes true to Add.
                    for (var attempt = 0; attempt < Tries && !track.Complete; attempt++)
                    {
                        if (cancel()) return null;
                        status(format, cyl, head);
                        dev.SeekTo(format.Physical(cyl), head);
                        track.Add(dev.ReadTrack(3), attempt == Tries - 1);
                    }
                    // have records that the track was attempted, not that it succeeded; an
                    // incomplete track adds one to Bad.
                    have[key] = true;
                    if (!track.Complete)
                        result.Bad++;
                }
                data = format.Image(tracks);
                // The image assembled so far, together with have, yields further track indices to
                // read; the loop ends when this list is empty.
                pending = [.. DirectoryWalker.AtariMissing(data, have, format.Heads).OrderBy(t => t)];
            } while (pending.Count > 0);
            foreach (var ((cylinder, head), track) in tracks)
                result.Tracks[(cylinder, head)] = track.Complete;
            // Image is only set when a FAT layout can be read from the data.
            if (FatLayout.Read(data, true) == null)
                result.Message = Loc.Tr("Kein DOS-Dateisystem (FAT12): Der Bootsektor ist ungültig. Bei Spielen mit eigenem Lader ist das normal – zum Sichern RAW Kopie bzw. SCP nutzen.");
            else
                result.Image = data;
            return result;
        }
        finally
        {
            // Errors while seeking back are swallowed so that Release still runs.
            try { dev.SeekTo(0, 0); }
            catch { }
            dev.Release();
        }
    }

    /// <summary>Eine als 1,44 MB erkannte Diskette, deren Bootsektor 21 Sektoren je Spur angibt, wird als DMF gelesen.</summary>
    private static SectorFormat Dmf(SectorFormat f, FormatProbe.Result p)
    {
        // Works on the detection flux of cylinder 0 head 0 without a new read; any other format,
        // or no such flux, keeps f.
        if (f.Id != "ibm.1440" || !p.Flux.TryGetValue((0, 0), out var head)) return f;
        var track = f.NewTrack(0, 0);
        track.Add(head, false);
        // Without sector 1 there is no boot sector to inspect.
        if (track.Missing.Contains(1)) return f;
        var layout = FatLayout.Read(track.Bytes(), true);
        // If Create returns null, the 1.44 MB format is kept.
        return layout is { Spt: 21 } ? SectorFormat.Create("ibm.dmf", 1, 0) ?? f : f;
    }
}
