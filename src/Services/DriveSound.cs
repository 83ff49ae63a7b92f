/*
 * Plays floppy-drive sound effects. Each machine has its own set of WAV clips. A motor band runs
 * as a start clip, then a looping clip, then an optional stop clip, and short step clicks play
 * over it. MotorOn, MotorOff, Step and Silence change the shared motor and click state under one
 * lock. MotorOn and Step also start a background thread. That thread keeps four buffers queued on
 * waveOut and refills each one through Mix once the device marks it done. The thread ends after
 * 1.5 s of silence or after Dispose. It frees its buffers and starts again if sound was queued
 * while it was shutting down.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RetroFluxer.Services;

public sealed class DriveSound : IDisposable
{
    public bool Enabled { get; set; }
    public string Machine { get; set; } = "amiga";
    public float Volume { get; set; } = 0.6f;

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "sounds");
    public bool Available(string machine) => Get(machine) != null;

    sealed record Profile(short[] Start, short[] Loop, short[]? Stop, short[] Step, short[]? Step2,
                          short[]? Bump, float MotorGain, float StepGain);
    readonly Dictionary<string, Profile?> _profiles = new();

    Profile? Get(string machine)
    {
        // "atari" uses the amiga set, so both share one folder and one cache entry.
        string m = machine == "atari" ? "amiga" : machine;
        // A cached null means the clips were missing or unreadable, and the folder is not searched
        // again for that machine.
        if (_profiles.TryGetValue(m, out var p)) return p;
        p = null;
        try
        {
            string f = Path.Combine(Folder, m);
            // A missing file gives null. A malformed file throws from LoadWav and is caught below,
            // which makes the whole profile null.
            short[]? S(string n) => File.Exists(Path.Combine(f, n + ".wav")) ? LoadWav(Path.Combine(f, n + ".wav")) : null;
            var st = S("motor_start"); var lo = S("motor_loop"); var step = S("step");
            // Start, loop and step clips are required. Only c64 also takes the optional stop,
            // step2 and bump clips and the higher gains.
            if (st != null && lo != null && step != null)
                // C64: zusätzlich Auslaufband, zweiter Schrittklang und Anschlag.
                p = m == "c64" ? new Profile(st, lo, S("motor_stop"), step, S("step2"), S("bump"), 1.2f, 2.0f)
                               : new Profile(st, lo, null, step, null, null, 1.0f, 0.6f);
        }
        catch { p = null; }
        _profiles[m] = p;
        return p;
    }

    /// <summary>
    /// Guards _motor, _motorPos, _shots and _run, which caller threads and the pump thread share.
    /// </summary>
    readonly object _lk = new();
    short[]? _motor; int _motorPos;                                 // aktuelles Band + Phase
    /// <summary>
    /// Each entry is a clip, its next sample index and its gain. Mix replaces entries as whole
    /// tuples to advance them.
    /// </summary>
    readonly List<(short[] d, int pos, float gain)> _shots = new(); // überlagerte Einzelklicks

    /// <summary>Motor an: Anlauf und dann das Laufband in Schleife.</summary>
    public void MotorOn()
    {
        var p = Enabled ? Get(Machine) : null;
        if (p == null) return;
        lock (_lk)
        {
            // Arrays are compared by reference. A motor that is already starting or looping is
            // left alone, so repeated calls don't restart the spin-up.
            if (_motor == p.Loop || _motor == p.Start) return;
            _motor = p.Start; _motorPos = 0;
            if (p.Bump != null) _shots.Add((p.Bump, 0, 0.9f));      // Spur-0-Stoß
        }
        EnsureRunning();
    }

    /// <summary>Motor aus: Auslaufband, falls vorhanden, sonst sofort Stille.</summary>
    public void MotorOff()
    {
        // The profile is read even when sound is disabled, so a running motor can still be
        // stopped.
        var p = Get(Machine);
        lock (_lk)
        {
            if (_motor == null) return;                             // war nicht an
            // With no stop clip, _motor becomes null and Mix falls silent on the next sample. If
            // the stop clip is already playing, it restarts at 0.
            _motor = p?.Stop;                                        // ohne Auslaufband aus
            _motorPos = 0;
        }
    }

    public void Step(int track)
    {
        var p = Enabled ? Get(Machine) : null;
        if (p == null) return;
        // On c64, track 17 plays step and track 18 or higher plays step2.
        var d = p.Step2 != null && track >= 18 ? p.Step2 : p.Step;  // Gruppenwechsel spürbar anders
        // Gain falls linearly and is clamped: track 0 gives 1.0, track 30 gives 0.7, and track 50
        // or higher gives 0.5. StepGain then scales it, so on c64 track 0 gives 2.0.
        float g = p.Bump != null ? System.Math.Clamp((100 - track) / 100f, 0.5f, 1f) : 1f; // Spur 0 am lautesten
        lock (_lk)
        {
            // When more than six clicks are queued, the oldest is dropped first. At most seven
            // overlap.
            if (_shots.Count > 6) _shots.RemoveAt(0);
            _shots.Add((d, 0, g * p.StepGain));
        }
        EnsureRunning();
    }

    /// <summary>
    /// The thread is not stopped here; the idle watch in Pump ends it.
    /// </summary>
    public void Silence() { lock (_lk) { _motor = null; _shots.Clear(); } }

    /// <summary>Mischt die Einzelklänge mit dem Motorlauf.</summary>
    void Mix(short[] buf)
    {
        lock (_lk)
        {
            var p = Get(Machine);
            // Volume is clamped to 0..1 before scaling.
            float vol = System.Math.Clamp(Volume, 0f, 1f);
            for (int i = 0; i < buf.Length; i++)
            {
                float v = 0;
                if (_motor != null && p != null)
                {
                    v += _motor[_motorPos] * p.MotorGain;
                    // At the end of a clip, start hands over to loop, loop wraps around, and any
                    // other clip (the stop clip) ends the motor.
                    if (++_motorPos >= _motor.Length)
                    {
                        _motorPos = 0;
                        if (_motor == p.Start) _motor = p.Loop;      // vom Anlauf ins Laufband
                        else if (_motor != p.Loop) _motor = null;    // Auslaufband fertig → Stille
                    }
                }
                // Walking backwards lets RemoveAt(j) run without shifting entries that have not
                // been visited yet.
                for (int j = _shots.Count - 1; j >= 0; j--)
                {
                    var (d, pos, g) = _shots[j];
                    v += d[pos] * g;
                    if (++pos >= d.Length) _shots.RemoveAt(j);
                    else _shots[j] = (d, pos, g);
                }
                // The summed sources can leave the 16-bit range, so clamping saturates them
                // instead of wrapping. For example, two full-scale clicks at gain 2.0 give 32767.
                buf[i] = (short)System.Math.Clamp(v * vol, short.MinValue, short.MaxValue);
            }
        }
    }

    bool Idle { get { lock (_lk) return _motor == null && _shots.Count == 0; } }

    // ---- waveOut-Thread ----

    Thread? _thread;
    /// <summary>
    /// Pump reads these without the lock, and Dispose sets them without it.
    /// </summary>
    volatile bool _run, _disposed;

    void EnsureRunning()
    {
        // The test-and-set runs under the lock, so concurrent calls start only one thread.
        lock (_lk) { if (_run) return; _run = true; }
        _thread = new Thread(Pump) { IsBackground = true, Name = "Laufwerksgeräusche", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    void Pump()
    {
        nint hwo = 0;
        bool clean = false;
        var hdr = new nint[NumBufs];
        var data = new nint[NumBufs];
        var stage = new short[BufSamples];
        try
        {
            var fmt = new WaveFormat { Tag = 1, Channels = 1, Rate = Rate, AvgBytes = Rate * 2, BlockAlign = 2, Bits = 16 };
            // uint.MaxValue is WAVE_MAPPER, the default device. With no callback, finished buffers
            // are found by polling the done flag. On failure clean stays false, so no restart
            // follows.
            if (waveOutOpen(out hwo, uint.MaxValue, ref fmt, 0, 0, 0) != 0) { hwo = 0; return; }
            for (int i = 0; i < NumBufs; i++)
            {
                data[i] = Marshal.AllocHGlobal(BufSamples * 2);
                hdr[i] = Marshal.AllocHGlobal(HdrSize);
                // The header is zeroed, then lpData is set at 0 and dwBufferLength at 8.
                for (int b = 0; b < HdrSize; b++) Marshal.WriteByte(hdr[i], b, 0);
                Marshal.WriteIntPtr(hdr[i], 0, data[i]);
                Marshal.WriteInt32(hdr[i], 8, BufSamples * 2);
                waveOutPrepareHeader(hwo, hdr[i], HdrSize);
                // Every new buffer is marked done, so the first loop pass fills and queues all
                // four.
                Marshal.WriteInt32(hdr[i], FlagsOffset, Marshal.ReadInt32(hdr[i], FlagsOffset) | WhdrDone);
            }
            // Idle-Wächter: nach 1,5 s ohne Klang endet der Thread.
            var quietSince = DateTime.MaxValue;
            while (_run)
            {
                bool any = false;
                for (int i = 0; i < NumBufs; i++)
                {
                    // The driver sets the done flag after playing a buffer. The flag is cleared
                    // before the buffer is written again.
                    if ((Marshal.ReadInt32(hdr[i], FlagsOffset) & WhdrDone) != 0)
                    {
                        Mix(stage);
                        Marshal.Copy(stage, 0, data[i], BufSamples);
                        Marshal.WriteInt32(hdr[i], FlagsOffset, Marshal.ReadInt32(hdr[i], FlagsOffset) & ~WhdrDone);
                        waveOutWrite(hwo, hdr[i], HdrSize);
                        any = true;
                    }
                }
                // quietSince holds the time of the first idle pass, and any sound resets it.
                if (Idle) { if (quietSince == DateTime.MaxValue) quietSince = DateTime.Now; }
                else quietSince = DateTime.MaxValue;
                if (DateTime.Now - quietSince > TimeSpan.FromSeconds(1.5)) break;
                // The thread sleeps only when no buffer was free. 4 ms is short next to one
                // buffer's length of about 23 ms.
                if (!any) Thread.Sleep(4);                                  // Puffer noch voll
            }
            // This is reached only when the loop exits normally, not after an exception or a
            // failed open.
            clean = true;
        }
        catch { /* Ton ist flankierende Sache */ }
        finally
        {
            if (hwo != 0)
            {
                // Reset returns queued buffers, which lets the headers be unprepared.
                waveOutReset(hwo);
                for (int i = 0; i < NumBufs; i++) if (hdr[i] != 0) waveOutUnprepareHeader(hwo, hdr[i], HdrSize);
                waveOutClose(hwo);
            }
            for (int i = 0; i < NumBufs; i++)
            {
                if (hdr[i] != 0) Marshal.FreeHGlobal(hdr[i]);
                if (data[i] != 0) Marshal.FreeHGlobal(data[i]);
            }
            bool more;
            // A MotorOn or Step that arrived during shutdown saw _run still true and started
            // nothing. This check starts a new thread for it.
            lock (_lk) { _run = false; more = _motor != null || _shots.Count > 0; }
            if (more && clean && !_disposed) EnsureRunning();
        }
    }

    /// <summary>
    /// Dispose does not wait. The thread sees _run false on its next pass, cleans up, and _disposed
    /// blocks a restart.
    /// </summary>
    public void Dispose() { _disposed = true; Silence(); _run = false; }

    /// <summary>WAV als einkanalige 16-Bit-PCM, gelesen aus den Soundprofilen.</summary>
    static short[] LoadWav(string path)
    {
        var b = File.ReadAllBytes(path);
        // Offset 12 skips the RIFF header. Without a fmt chunk before data, the file is read as
        // mono 16-bit.
        int ch = 1, bits = 16, p = 12;
        while (p + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
            int len = BitConverter.ToInt32(b, p + 4);
            // Channels sit at fmt body offset 2 and bits at offset 14. The sample rate is not
            // read; playback always runs at Rate.
            if (id == "fmt ") { ch = BitConverter.ToInt16(b, p + 10); bits = BitConverter.ToInt16(b, p + 22); }
            else if (id == "data")
            {
                // A truncated data chunk is cut down to the bytes actually present.
                len = Math.Min(len, b.Length - p - 8);
                if (bits != 16) throw new InvalidDataException("nur 16 Bit");
                // Channels are averaged into mono. For example, a stereo frame (1000, -200)
                // becomes 400.
                int n = len / 2 / ch;
                var o = new short[n];
                for (int i = 0; i < n; i++)
                {
                    int s = 0;
                    for (int c = 0; c < ch; c++) s += BitConverter.ToInt16(b, p + 8 + (i * ch + c) * 2);
                    o[i] = (short)(s / ch);
                }
                return o;
            }
            // Chunks are padded to an even length.
            p += 8 + len + (len & 1);
        }
        throw new InvalidDataException("keine Daten");
    }

    #region winmm

    /// <summary>
    /// 1024 samples at 44100 Hz is about 23 ms per buffer, or about 93 ms across all four.
    /// </summary>
    const int Rate = 44100, BufSamples = 1024, NumBufs = 4;
    /// <summary>
    /// 48 bytes matches the size of WAVEHDR in a 64-bit process.
    /// </summary>
    const int HdrSize = 48;
    // WAVEHDR: lpData 0, dwBufferLength 8, flags 24.
    const int FlagsOffset = 24;
    const int WhdrDone = 1;

    /// <summary>
    /// This is WAVEFORMATEX packed to 18 bytes. Size stays 0 for PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct WaveFormat
    {
        public ushort Tag, Channels;
        public int Rate, AvgBytes;
        public ushort BlockAlign, Bits, Size;
    }

    [DllImport("winmm.dll")] static extern int waveOutOpen(out nint h, uint dev, ref WaveFormat f, nint cb, nint i, uint flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutWrite(nint h, nint hdr, int size);
    [DllImport("winmm.dll")] static extern int waveOutReset(nint h);
    [DllImport("winmm.dll")] static extern int waveOutClose(nint h);
    #endregion
}
