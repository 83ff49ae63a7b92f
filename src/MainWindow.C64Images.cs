using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Shapes;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using static RetroFluxer.Services.Loc;

namespace RetroFluxer
{
    public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
    {
        // Abbild de la máquina blanco (NativeMfm activo). Devuelve
        // null si no aplica; el true/false lo deciden, como los demás *Async.
        private async Task<bool?> CopyWriteNativeAsync(string fmt, string src)
        {
            // Null tells the caller this method did not handle the image; true or false is the
            // result of a write it did run.
            if (!_s.NativeMfm) return null;
            string ext = System.IO.Path.GetExtension(src).ToLowerInvariant();
            // las imágenes C64 entran por su vía (GCR)
            if ((fmt == "commodore.1541" || fmt == "commodore.1571") &&
                (ext == ".d64" || ext == ".d71"))
                return await WriteC64ImageAsync(src, d71: ext == ".d71");
            // ST · CPC: imagen de sectores → escribir como flujo MFM (los propios
            // mapas de pistas van por su vía de UFI, abajo)
            var mf = MfmDisk.Get(fmt);
            if (mf != null && MfmDisk.SupportsImage(ext))
            {
                // Null when the image length maps to no cylinder layout, so the image is left to
                // the caller's own route.
                if (MfmWriter.CylsOf(mf, ImageLength(src)) == null) return null;
                return await RunNativeWriteAsync(mf, src, null, null, null);
            }
            // Amiga DD/HD · Atari 8 bits: .adf/.bin/.st/.msa/.atr por su disposición
            if (DefDisk.Supports(fmt) && DiskDefs.Get(fmt) is { } dsk &&
                (DefImageType(ext) || ext == ".atr"))
                return await RunNativeWriteAsync(null, src, null, dsk, null);
            // cualquier mapa de pistas por su vía UFI, a la ranura blanco.
            if (TrackImage.Supported(src) && fmt != "commodore.1541")
            {
                // With a track step of 2 only 41 cylinders are loaded, otherwise 81.
                int maxCyl = NativeTrackStep == 2 ? 41 : 81;
                List<ImageTrack> tr;
                try { tr = await Task.Run(() => TrackImage.Load(src, null, maxCyl)); }
                catch (Exception ex) { Log(Tr("Abbild nicht lesbar: ") + ex.Message, true, true); return null; }
                return await RunNativeWriteAsync(null, src, tr, null, null);
            }
            return null;
        }

        /// <summary>
        /// C64 · Directorio: lee solo la pista 18 y la guarda como imagen .d64/.d71
        /// (el resto de la imagen queda vacío).
        /// </summary>
        private async Task<bool> ReadC64DirectoryAsync(string path, bool d71)
        {
            BeginFluxJob(Tr("C64 · Directory (Spur 18)"), 1, false);
            // UI properties are copied here so the background task never reads them from its own
            // thread.
            string port = FluxPort, drive = CurrentDrive, density = DensityMode;
            bool forty = DriveType == "525_40";
            // Only track 18 is read, the directory track, by narrowing the track range of the
            // no-protection settings.
            var only18 = CopyProtections.None with { StartTrack = 18, EndTrack = 18 };

            C64ReadResult? sec = null;
            string? error = null;
            try
            {
                if (port == "") throw new InvalidOperationException(Tr("Kein Greaseweazle gefunden."));
                sec = await Task.Run(() => C64Disk.Read(port, drive, forty, only18,
                    p => Dispatcher.BeginInvoke(() => OnFluxProgress(p)), () => _cancelRequested, density));
                // Lets the queued progress callbacks and the drive stream's close run on the UI
                // thread before EndFluxJob posts the end marker.
                await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
            }
            catch (Exception ex) { error = ex.Message; }
            // A cancel counts as failure even when the read returned data, so nothing is written
            // to disk.
            if (sec is null || _cancelRequested)
            {
                EndFluxJob(_cancelRequested ? Tr("Abgebrochen.") : Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error), false);
                return false;
            }
            // D71: la cara 2 va vacía; la imagen se rellena como mínimo al tamaño de un D64
            int errs;
            // For D71 the second side is an empty read result, so side 2 of the image stays blank.
            byte[] img = d71
                ? D64Gcr.D71FromReads(sec, new C64ReadResult(), out errs)
                : G64.Parse(sec.G64).ToD64(out errs);
            // A short result is padded to 174848 bytes, the size of a D64 (683 sectors × 256
            // bytes), so the file always has at least full D64 length even though only track 18
            // holds data.
            if (img.Length < 174848) Array.Resize(ref img, 174848);
            try { File.WriteAllBytes(path, img); }
            catch (Exception ex) { EndFluxJob(ex.Message, false); return false; }
            EndFluxJob(Tr("Spur 18 gelesen."), true);
            return true;
        }

        /// <summary>
        /// C64 · D64/D71: lee el disco completo (con .d71 ambas caras) y lo guarda
        /// como .d64 (683 sectores) o .d71 (1366 sectores).
        /// </summary>
        private async Task<bool> ReadC64ImageAsync(string path, bool d71)
        {
            BeginFluxJob(Tr(d71 ? "C64 1571 · D71 · beide Seiten" : "C64 1541 · D64"), d71 ? 2 : 1);
            Log(TrF($"> {BruteFluxReader.Title} · {(d71 ? "D71" : "D64")} lesen · Laufwerk {CurrentDrive} · {FluxPort} → {path}"), true, false);
            string port = FluxPort, drive = CurrentDrive, density = DensityMode;
            bool forty = DriveType == "525_40";

            var none = CopyProtections.None; // SP desactivado
            C64ReadResult? side0 = null, side1 = null;
            string? error = null;
            try
            {
                if (port == "") throw new InvalidOperationException(Tr("Kein Greaseweazle gefunden."));
                if (d71)
                    (side0, side1) = await Task.Run(() => C64Disk.ReadBothSides(port, drive, forty,
                        none, p => Dispatcher.BeginInvoke(() => OnFluxProgress(p)), () => _cancelRequested, density));
                else
                    side0 = await Task.Run(() => C64Disk.Read(port, drive, forty, none,
                        p => Dispatcher.BeginInvoke(() => OnFluxProgress(p)), () => _cancelRequested, density));
                // turnover: el último GetFlux vuelve con la caída del motor → el
                // corte del stream (Dispose) llega como mucho tarde. Dejar salir
                // ese cierre ya antes del marcador de fin.
                await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
            }
            catch (Exception ex) { error = ex.Message; }
            if (side0 is null || (d71 && side1 is null) || _cancelRequested)
            {
                EndFluxJob(_cancelRequested ? Tr("Lesen abgebrochen.")
                    : Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error), false);
                return false;
            }

            // imagen → a disco
            int errors;
            byte[] img = d71
                ? D64Gcr.D71FromReads(side0!, side1!, out errors)
                : G64.Parse(side0!.G64).ToD64(out errors);
            try { File.WriteAllBytes(path, img); }
            catch (Exception ex) { EndFluxJob(Tr("Speichern fehlgeschlagen: ") + ex.Message, false); return false; }
            int total = d71 ? 683 * 2 : 683;
            // Math.Min keeps the good count at zero or above if errors exceed the total; for D71
            // the total is 683 × 2 = 1366.
            EndFluxJob(TrF($"Gelesen: {total - Math.Min(total, errors)}/{total} DOS-Sektoren → {System.IO.Path.GetFileName(path)}"), true);
            return true;
        }

        /// <summary>
        /// C64 · D64/D71 → disco (1541 y 1571): .d64/.d71 → G64 → escritura pista a
        /// pista, con verificación opcional.
        /// </summary>
        private async Task<bool> WriteC64ImageAsync(string path, bool d71)
        {
            byte[][] g64s;
            try
            {
                byte[] raw = File.ReadAllBytes(path);
                if (d71)
                {
                    var (s0, s1) = D64Gcr.D71ToG64(raw);
                    g64s = new[] { s0, s1 };
                }
                else
                    g64s = new[] { D64Gcr.ToG64(raw) };
            }
            catch (Exception ex) { Log(Tr("Abbild konnte nicht gelesen werden: ") + ex.Message, true, true); return false; }
            BeginFluxJob(Tr(d71 ? "C64 1571 · D71 · beide Seiten" : "C64 1541 · D64"), d71 ? 2 : 1);
            Log(TrF($"> {BruteFluxReader.Title} · {(d71 ? "D71" : "D64")} schreiben: {path} · Laufwerk {CurrentDrive} · {FluxPort}"), true, false);
            string port = FluxPort, drive = CurrentDrive, density = DensityMode;
            bool forty = DriveType == "525_40", verify = FluxVerify, eraseFirst = FluxEraseFirst, hfreq = FluxHfreq;
            var failed = new List<string>();
            string? error = null;
            try
            {
                if (port == "") throw new InvalidOperationException(Tr("Kein Greaseweazle gefunden."));
                // Parsing happens inside the try, so a bad G64 ends the already started job with
                // an error message.
                var gs = g64s.Select(x => G64.Parse(x)).ToArray();
                // C64ImageWriteJob carries the write settings and the progress; C64BothSidesWriteCall writes both sides of a D71.
                var job = new C64ImageWriteJob { port = port, drive = drive, forty = forty, verify = verify, owner = this, density = density, eraseFirst = eraseFirst, hfreq = hfreq };
                var (ok, fa) = await Task.Run(() => gs.Length == 2
                    ? new C64BothSidesWriteCall { g0 = gs[0], g1 = gs[1], job = job }.Run()
                    : C64Disk.Write(port, drive, forty, gs[0], null, CopyProtections.None, verify, job.OnProgress, job.IsCancelled, density, eraseFirst, hfreq));
                // turnover: el último SetFlux vuelve con la caída del motor; el
                // corte del stream llega en su Dispose. Dejarlo salir
                // ya antes del marcador de fin.
                await Dispatcher.InvokeAsync(delegate { }, DispatcherPriority.Background);
                // Failed tracks are collected only after the flush, so a thrown write leaves the
                // list empty and the error decides the message.
                failed.AddRange(fa);
            }
            catch (Exception ex) { error = ex.Message; }
            // Success needs no error, no cancel and no failed track; with verify off, failed is
            // expected to stay empty.
            bool ok2 = error == null && !_cancelRequested && failed.Count == 0;
            // Message priority is error, then cancel, then success, then the list of unconfirmed
            // tracks.
            EndFluxJob(error != null ? Tr("Schreiben fehlgeschlagen: ") + Loc.TrText(error)
                : _cancelRequested ? Tr("Schreiben abgebrochen.")
                : ok2 ? (verify ? Tr("Alle Spuren geschrieben und geprüft.") : Tr("Alle Spuren geschrieben (ohne Prüfung)."))
                : TrF($"{failed.Count} Spur(en) nicht bestätigt: ") + string.Join("; ", failed), ok2);
            return ok2;
        }

        /// <summary>
        /// C64 · Formato: escribe la imagen en blanco en la cara 2 del disco y, con
        /// <paramref name="both"/>, también en la cara 1; cada cara por la vía de
        /// escritura C64.
        /// </summary>
        private async Task<bool> FormatFlippyAsync(bool both)
        {
            G64 baseG64;
            // The blank image is converted to G64 once and reused for both sides.
            try { baseG64 = G64.Parse(D64Gcr.ToG64(File.ReadAllBytes(BlankPath))); }
            catch (Exception ex) { Log(Tr("Abbild konnte nicht gelesen werden: ") + ex.Message, true, true); return false; }
            bool verify = FluxVerify, eraseFirst = FluxEraseFirst, hfreq = FluxHfreq;
            BeginFluxJob(Tr(both ? "C64 1541 · D64 · beide Seiten" : "C64 1541 · D64 · Seite 2"), both ? 2 : 1, both);
            // A single-side job gets one side title, for side 2.
            if (!both) Map.SideTitles = new[] { FlippySideTitle(1) };
            Log(TrF($"> {BruteFluxReader.Title} · Formatieren · Laufwerk {CurrentDrive} · {FluxPort}")
                + (both ? Tr(" · Seite 1 und 2") : Tr(" · Seite 2"))
                + TrF($" · Seite 2 mit dem unteren Kopf (Flippy-Mod, Versatz {FlippyOffset} Zylinder)"), true, false);
            // The first G64 is null unless both sides are formatted, so a one-sided format writes
            // only side 2.
            var (ok, failed, err) = await RunC64SidesAsync(both ? baseG64 : null, baseG64, null,
                CopyProtections.None, CopyProtections.None, verify, eraseFirst, hfreq);
            EndFluxJob(err != null ? Tr("Schreiben fehlgeschlagen: ") + err
                : _cancelRequested ? Tr("Schreiben abgebrochen.")
                : ok ? (verify ? Tr("Alle Spuren geschrieben und geprüft.") : Tr("Alle Spuren geschrieben (ohne Prüfung)."))
                : TrF($"{failed.Count} Spur(en) nicht bestätigt: ") + string.Join("; ", failed), ok);
            return ok;
        }

        // Copia desde el origen elegido; la prueba la fija el trabajo o, si no,
        // la opción guardada.
        private Task DoCopyAsync(bool raw, WizardCopy? wiz = null) =>
            WithVerifyAsync(_verifyJob ?? _s.CopyVerify, () =>
                OnCopySourceAsync(async () => { await DoCopyFromSelectedAsync(raw, wiz); return 0; }));
    }
}
