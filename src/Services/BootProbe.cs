using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RetroFluxer.Services;

/// <summary>
/// Boot-Probe: führt ein Original und eine D64-Kopie in VICE mit emulierter
/// 1541 (-drive8truedrive) aus und macht dann einen Screenshot
/// (-exitscreenshot). Geladene Programme zeigen ein Bild, nicht ladende
/// Kopien eine einfarbige Fläche.
/// </summary>
public static class BootProbe
{
    /// <summary>
    /// Takte für die Startprobe: RapidLok-Titel bekommen 900 Mio. Takte,
    /// alle anderen 300 Mio.
    /// </summary>
    public static long CyclesFor(string? protectionId) =>
        protectionId != null && protectionId.Contains("rapidlok", StringComparison.OrdinalIgnoreCase)
            ? 900_000_000L
            : 300_000_000L;

    /// <summary>Führt ein Image in VICE (emulierte 1541) aus und meldet, ob ein Screenshot entstand.</summary>
    public static bool Shot(string viceExe, string image, long cycles, string png, Func<bool> cancel)
    {
        // Removes an old screenshot first, because success is judged only by the file existing
        // afterwards.
        try { if (File.Exists(png)) File.Delete(png); } catch { }
        var psi = new ProcessStartInfo(viceExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(viceExe)!,
            WindowStyle = ProcessWindowStyle.Minimized,
        };
        string[] args =
        {
            "-default", "-sounddev", "dummy", "+sound",
            "-pal", "-drive8type", "1541", "-drive8truedrive",
            "-warp", "-limitcycles", cycles.ToString(),
            "-exitscreenshot", png,
            "-autostart", image,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Arguments go through ArgumentList, so paths with spaces need no quoting.
        using var proc = Process.Start(psi);
        if (proc == null) return false;
        // Screenshot kommt beim VICE-Exit; bei Abbruch oder nach 10 Minuten
        // wird VICE beendet und es gibt kein Ergebnis.
        var sw = Stopwatch.StartNew();
        while (!proc.WaitForExit(500))
        {
            // A return of false here means no usable result, not a failed copy.
            if (cancel() || sw.Elapsed > TimeSpan.FromMinutes(10)) { try { proc.Kill(); } catch { } return false; }
        }
        return File.Exists(png);
    }

    private static (int W, int H, byte[] Bgra) Load(string png)
    {
        using var fs = File.OpenRead(png);
        var frame = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var bmp = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var px = new byte[w * h * 4];
        bmp.CopyPixels(px, w * 4, 0);
        return (w, h, px);
    }

    /// <summary>
    /// Vergleicht zwei Screenshots: Anteil gleichfarbiger Pixel (außerhalb der
    /// Hintergrundfarben) und ob eine Seite fast einfarbig ist (= lädt nicht).
    /// </summary>
    public static (double Similarity, bool OrigBlank, bool CopyBlank) Compare(string a, string b)
    {
        // Quantizes each channel to its top 4 bits, so colors differing only in low bits share a
        // key; e.g. B=0x3F, G=0x20, R=0x11 gives 0x123.
        static int Key(byte[] bs, int by) => (bs[by] >> 4) | ((bs[by + 1] >> 4) << 4) | ((bs[by + 2] >> 4) << 8);
        var (wa, ha, pa) = Load(a);
        var (wb, hb, pb) = Load(b);
        int w = Math.Min(wa, wb), h = Math.Min(ha, hb);
        var ca = new Dictionary<int, int>();
        var cb = new Dictionary<int, int>();
        int cells = 0;
        // Samples every second pixel in both directions, a quarter of the pixels, which is enough
        // to count colors and cuts the work.
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                // Offsets use each image's own width, so images of different size are compared
                // cell by cell from the top-left corner.
                int ka = Key(pa, (y * wa + x) * 4);
                int kb = Key(pb, (y * wb + x) * 4);
                ca[ka] = ca.GetValueOrDefault(ka) + 1;
                cb[kb] = cb.GetValueOrDefault(kb) + 1;
                cells++;
            }
        // Zero cells only happens with an empty image; both sides are then reported blank.
        if (cells == 0) return (0, true, true);
        // The most frequent key per image is taken as its background; the two backgrounds may
        // differ.
        int da = ca.MaxBy(kv => kv.Value).Key;   // Hintergrundfarbe Original
        int db = cb.MaxBy(kv => kv.Value).Key;   // Hintergrundfarbe Kopie
        int agree = 0, considered = 0;
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                int oa = (y * wa + x) * 4, ob = (y * wb + x) * 4;
                // Cells where both sides show their own background are skipped, so a large shared
                // border cannot push the similarity up on its own.
                if (Key(pa, oa) == da && Key(pb, ob) == db) continue; // beide Hintergrund
                considered++;
                // Compares exact bytes rather than keys; a summed B+G+R difference under 60 counts
                // as the same color.
                if (Math.Abs(pa[oa] - pb[ob]) + Math.Abs(pa[oa + 1] - pb[ob + 1])
                    + Math.Abs(pa[oa + 2] - pb[ob + 2]) < 60) agree++;
            }
        // More than 97 % of the sampled cells in one color counts as blank, i.e. nothing loaded.
        bool ba = ca[da] > cells * 0.97, bb = cb[db] > cells * 0.97;
        // If every cell was background on both sides there is nothing to tell apart, so the images
        // count as fully alike.
        return (considered == 0 ? 1.0 : (double)agree / considered, ba, bb);
    }

    /// <param name="Ok">true = Kopie ≈ Original, false = Kopie zeigt ein anderes Bild/nichts, null = unklar.</param>
    public sealed record Result(
        string OrigPng,
        string CopyPng,
        double Similarity,
        bool OrigBlank,
        bool CopyBlank,
        bool? Ok,
        string Verdict);

    /// <summary>Vergleicht ein Original-Image mit einer Kopie (beide als D64 für 1541).</summary>
    public static Result? Run(
        string viceExe, string original, string copy, long cycles, string dir,
        Action<string> status, Func<bool> cancel)
    {
        var o = Path.Combine(dir, "startprobe_original.png");
        var c = Path.Combine(dir, "startprobe_kopie.png");
        status($"Startprobe: Original in VICE starten …");
        // Any failed run, including a cancellation, yields null instead of a verdict.
        if (!Shot(viceExe, original, cycles, o, cancel)) return null;
        status($"Startprobe: Kopie in VICE starten …");
        if (!Shot(viceExe, copy, cycles, c, cancel)) return null;
        var (sim, oBlank, cBlank) = Compare(o, c);
        bool? ok;
        string verdict;
        // Blank checks come before similarity, because two blank screens would otherwise match at
        // close to 100 %.
        if (oBlank && cBlank)
        {
            ok = null;
            // Cycles are shown in millions, rounded down by integer division.
            verdict = $"Unklar: Original und Kopie zeigen nach {cycles / 1_000_000} Mio. Takten nur eine einfarbige Fläche – das Programm braucht länger oder wartet auf eine Eingabe.";
        }
        else if (oBlank)
        {
            // A blank original says nothing about the copy, so the result stays open.
            ok = null;
            verdict = $"Unklar: Das Original zeigt nach {cycles / 1_000_000} Mio. Takten nur eine einfarbige Fläche, die Kopie nicht.";
        }
        else if (cBlank)
        {
            ok = false;
            verdict = $"Die Kopie zeigt nur eine einfarbige Fläche, das Original ein Bild – die Kopie lädt nicht. Bei Weak-Bit-Schutz kann das Zufall sein: dann die Probe wiederholen.";
        }
        else if (sim >= 0.90)
        {
            ok = true;
            verdict = $"Die Kopie startet wie das Original – die Bildinhalte stimmen zu {sim * 100:0} % überein.";
        }
        else
        {
            ok = false;
            verdict = $"Die Kopie zeigt ein anderes Bild als das Original (nur {sim * 100:0} % gleich) – sie lädt nicht gleich. Bei Weak-Bit-Schutz kann das Zufall sein: dann die Probe wiederholen.";
        }
        return new Result(o, c, sim, oBlank, cBlank, ok, verdict);
    }
}
