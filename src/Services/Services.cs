using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace RetroFluxer.Services;

/// <summary>
/// Greaseweazle driver over the USB serial link.
/// </summary>
public sealed class Greaseweazle : IFluxDevice, IDisposable, IDiskSensor, IFakeIndexDevice
{
    private SerialPort _sp;
    public string Model { get; private set; } = "";
    public int FwMajor { get; private set; }
    public int FwMinor { get; private set; }
    public double SampleFreq { get; private set; }

    public static double LastRevSeconds;
    public bool ReverseRead;
    public bool HardSectored;
    public static bool AstableWeakBits = false;

    private int _unit = -1, _posUnit = -1, _posCyl = -1, _posHead;
    private bool _spinning;
    private readonly Dictionary<int, bool> _pins = new();

    // commands
    private const byte GetInfo = 0, Seek = 2, Head = 3, Motor = 6, ReadFlux = 7, WriteFlux = 8, GetFluxStatus = 9,
        Select = 12, Deselect = 13, SetBusType = 14, SetPinLevel = 15, Reset = 16, EraseFlux = 17;
    private const byte OpIndex = 1, OpSpace = 2, OpAstable = 3;

    private readonly static string[] AckText = ["OK", "Ungültiger Befehl",
        "Kein Indexsignal – keine Diskette eingelegt oder Laufwerk dreht nicht", "Spur 0 nicht gefunden",
        "Flux-Überlauf (USB zu langsam)", "Flux-Unterlauf (USB zu langsam)", "Die Diskette ist schreibgeschützt",
        "Kein Laufwerk ausgewählt", "Kein Bustyp gesetzt", "Ungültige Laufwerksnummer", "Ungültiger Pin",
        "Ungültiger Zylinder", "SRAM voll", "Flash voll"];

    /// <summary>Lists the COM ports of connected Greaseweazle devices (USB VID 1209, PID 4D69 or 0001).</summary>
    public static List<string> FindPorts()
    {
        var ports = new List<string>();
        try
        {
            using var comm = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            var present = comm?.GetValueNames().Select(n => comm.GetValue(n) as string).Where(v => v != null)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb == null) return ports;
            foreach (var dev in usb.GetSubKeyNames().Where(n => n.StartsWith("VID_1209&PID_4D69", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("VID_1209&PID_0001", StringComparison.OrdinalIgnoreCase)))
            {
                using var devKey = usb.OpenSubKey(dev);
                if (devKey == null) continue;
                foreach (var inst in devKey.GetSubKeyNames())
                {
                    using var par = devKey.OpenSubKey(inst + @"\Device Parameters");
                    if (par?.GetValue("PortName") is string name && present.Contains(name) && !ports.Contains(name))
                        ports.Add(name);
                }
            }
        }
        catch { }
        return ports;
    }

    public Greaseweazle(string port)
    {
        _sp = new SerialPort(port, 9600) { ReadTimeout = 5000, WriteTimeout = 5000, ReadBufferSize = 1 << 20, WriteBufferSize = 1 << 20 };
        _sp.Open();
        try
        {
            ResetComms();
            Send([GetInfo, 3, 0]); // firmware info
            var r = ReadExact(32);
            FwMajor = r[0]; FwMinor = r[1];
            SampleFreq = BitConverter.ToUInt32(r, 4);
            Model = r[8] switch { 1 => "F1", 4 => "V4", 7 => "F7", 8 => "Adafruit", _ => $"Modell {r[8]}" }
                + (r[8] == 4 && r[9] > 0 ? $".{r[9]}" : "");
            // Byte 2 is zero when the device runs its bootloader, which cannot take the commands
            // below.
            if (r[2] == 0) throw new GreaseweazleException("Der Greaseweazle ist im Update-Modus.");
        }
        catch
        {
            _sp.Dispose();
            throw;
        }
    }

    private void ResetComms()
    {
        _sp.DiscardOutBuffer();
        // Switching the baud rate and back is what makes the device reset its command state; the
        // rate itself is not used on a USB link.
        _sp.BaudRate = 10000; _sp.BaudRate = 9600; // ACM reset trick
        _sp.DiscardInBuffer();
        // Reopening the port drops bytes still in flight from an earlier session.
        _sp.Close(); _sp.Open();
    }

    private byte[] ReadExact(int n)
    {
        var b = new byte[n];
        int got = 0;
        while (got < n) got += _sp.Read(b, got, n - got);
        return b;
    }

    private void Send(byte[] cmd)
    {
        _sp.Write(cmd, 0, cmd.Length);
        var r = ReadExact(2);
        // Wake measures idle time from here, so every successful exchange counts as activity.
        _lastCmd = Environment.TickCount64;
        // Every reply echoes the command byte and a status code; any mismatch means the link is
        // out of step.
        if (r[0] != cmd[0]) throw new GreaseweazleException($"Greaseweazle antwortet unerwartet ({r[0]:X2} ≠ {cmd[0]:X2}).");
        if (r[1] != 0) throw new GreaseweazleException(r[1] < AckText.Length ? AckText[r[1]] : $"Fehler {r[1]}");
    }

    private long _lastCmd;

    /// <summary>Spins the selected drive up again after the firmware's 3-s auto-off and restores
    /// the pin levels and head position.</summary>
    private void Wake()
    {
        // After 3 s without commands the firmware switches the motor off, so selection, motor,
        // pins and head are sent again before flux work.
        if (!_spinning || _unit < 0 || Environment.TickCount64 - _lastCmd < 3000) return;
        Send([Select, 3, (byte)_unit]);
        Send([Motor, 4, (byte)_unit, 1]);
        foreach (var (pin, high) in _pins)
            Send([SetPinLevel, 4, (byte)pin, (byte)(high ? 1 : 0)]);
        // _posUnit is set only by SeekTo, so a seek done on another drive is not replayed here.
        if (_posUnit == _unit) // re-seek only if the position is still valid
        {
            Send([Seek, 3, (byte)(sbyte)_posCyl]); Send([Head, 3, (byte)_posHead]);
        }
    }

    public void SelectDrive(string drive)
    {
        bool twist = drive is "A" or "B";
        _unit = drive switch { "A" => 0, "B" => 1, _ => int.Parse(drive) };
        Send([SetBusType, 3, (byte)(twist ? 1 : 2)]); // IBM PC or Shugart
        Send([Select, 3, (byte)_unit]);
        Send([Motor, 4, (byte)_unit, 1]);
        _spinning = true;
    }

    /// <summary>Stoppt den Spindelmotor eines Laufwerks.</summary>
    public void MotorOff(string drive)
    {
        try
        {
            int u = drive switch { "A" => 0, "B" => 1, _ => int.Parse(drive) };
            if (u == _unit) _spinning = false;
            Send([Motor, 4, (byte)u, 0]);
        }
        catch { }
    }

    public void Release()
    {
        _spinning = false;
        try { if (_unit >= 0) Send([Motor, 4, (byte)_unit, 0]); Send([Deselect, 2]); }
        catch { }
        _unit = -1;
    }

    public void SeekTo(int cyl, int head = 0)
    {
        // The cylinder is sent as a signed byte, so only -128..127 fit.
        if (cyl <= -129 || cyl >= 128) throw new GreaseweazleException($"Zylinder {cyl} außerhalb des Bereichs.");
        try { Send([Seek, 3, (byte)(sbyte)cyl]); }
        catch (GreaseweazleException) when (_unit >= 0) // drive was deselected behind our back
        {
            Send([Select, 3, (byte)_unit]); Send([Motor, 4, (byte)_unit, 1]);
            Send([Seek, 3, (byte)(sbyte)cyl]);
        }
        Send([Head, 3, (byte)head]);
        // The remembered position is updated only after both the seek and head change succeeded.
        _posCyl = cyl; _posHead = head; _posUnit = _unit;
    }

    public void PowerOnReset() { try { Send([Reset, 2]); } catch { } }

    /// <summary>Setzt einen Ausgangspin des Laufwerksbusses; der Zustand wird beim Aufwecken
    /// wiederhergestellt.</summary>
    public void SetPin(int pin, bool high)
    {
        Send([SetPinLevel, 4, (byte)pin, (byte)(high ? 1 : 0)]);
        _pins[pin] = high;
    }

    /// <summary>Reads an input pin; null if the firmware rejects the request.</summary>
    private bool? PinHigh(int pin)
    {
        // Command 20 answers with one extra byte holding the pin level after the usual
        // acknowledge.
        try { Send([20, 3, (byte)pin]); return ReadExact(1)[0] != 0; }
        catch (GreaseweazleException) { return null; }
    }

    public bool HasIndexSignal() => HasIndex();

    /// <summary>Index timed from the disk for a drive without index signal; null while the drive's
    /// own index is used.</summary>
    private FakeIndex? _fake;

    /// <summary>Measures the revolution from a time-bounded read of the current track; from then on
    /// ReadTrack places index marks at that period. Null when no revolution is found.</summary>
    public double? StartFakeIndex()
    {
        // 0.6 s holds more than two revolutions even of a slow drive.
        var probe = ReadRaw(0, (uint)(0.6 * SampleFreq));
        if (FakeIndex.Measure(probe) is not { } rev) return null;
        _fake = new FakeIndex(rev);
        return rev;
    }

    private bool HasIndex()
    {
        try { var t = ReadIndexed(1); return t.Index.Count > 1; }
        catch (GreaseweazleException e) when (e.Message == AckText[2]) { return false; }
    }

    /// <summary>Selects the drive without starting the motor. Leaves the drive selected; the
    /// caller releases it.</summary>
    private void SelectQuiet(string drive)
    {
        _spinning = false;
        _unit = drive switch { "A" => 0, "B" => 1, _ => int.Parse(drive) };
        bool twist = drive is "A" or "B";
        Send([SetBusType, 3, (byte)(twist ? 1 : 2)]);
        Send([Select, 3, (byte)_unit]);
    }

    /// <summary>Counts the polls of the /DiskChange line (cable pin 34); while the line reads low,
    /// the drive is spun up for an index check only on every fourth poll.</summary>
    private int _polls;
    private const int DiskChange = 34;
    private bool _changeLine;

    public bool DiskInserted(string drive)
    {
        try
        {
            SelectQuiet(drive);
            // Stepping to 1 and back to 0 makes the drive re-evaluate the change line, which a
            // disk must be present to clear.
            SeekTo(1);
            SeekTo(0);
            var now = PinHigh(DiskChange);
            // While the line stays low, only every fourth poll spins the motor to look for index
            // pulses.
            if (now == false && _polls++ % 4 != 3) return false; // cheap polls
            Send([Motor, 4, (byte)_unit, 1]);
            bool idx = HasIndex();
            // The change line is trusted only once it and the index check agree that a disk is in.
            _changeLine = now == idx && (idx || _changeLine);
            return idx;
        }
        finally { Release(); }
    }

    /// <summary>A disk counts as removed when the change line reads low – otherwise, every eighth
    /// poll, when the head no longer sees index pulses.</summary>
    public bool DiskRemoved(string drive)
    {
        try
        {
            SelectQuiet(drive);
            // Once the line is trusted, a low reading alone reports removal without spinning up.
            if (_changeLine && PinHigh(DiskChange) == false) return true;
            // Otherwise the index check runs only every eighth poll.
            if (_changeLine && _polls++ % 8 != 7) return false;
            Send([Motor, 4, (byte)_unit, 1]);
            return !HasIndex();
        }
        finally { Release(); }
    }

    /// <summary>Checks whether the drive delivers index pulses; without them, captures a quarter
    /// second of flux to see whether any flux arrives.</summary>
    public (bool Present, bool Index) ProbeIndex()
    {
        try
        {
            var t = ReadIndexed(1);
            if (t.Index.Count > 1) LastRevSeconds = t.RevolutionSeconds;
            return (true, true);
        }
        catch (GreaseweazleException e) when (e.Message == AckText[2])
        {
            // No index: capture a quarter second and look at the flux.
            var cmd = new byte[8];
            cmd[0] = ReadFlux; cmd[1] = 8;
            // The read length is given in sample ticks with no index limit: 0.25 s at 72 MHz is
            // 18,000,000 ticks.
            BitConverter.GetBytes((uint)(0.25 * SampleFreq)).CopyTo(cmd, 2);
            BitConverter.GetBytes((ushort)0).CopyTo(cmd, 6);
            Send(cmd);
            var t = Decode(ReadStream());
            Send([GetFluxStatus, 2]);
            // More than 1000 flux transitions in that time counts as readable media without an
            // index.
            return (false, t.Flux.Count > 1000);
        }
    }

    private byte[] ReadStream()
    {
        using var ms = new MemoryStream();
        var buf = new byte[1 << 16];
        int n;
        // The stream ends with a zero byte, so reading stops only once a non-empty chunk ends in
        // 0; a read that happens to end mid-stream on 0 would stop early.
        do { n = _sp.Read(buf, 0, buf.Length); ms.Write(buf, 0, n); } while (n <= 0 || buf[n - 1] != 0 || ms.Length == 0);
        return ms.ToArray();
    }

    /// <summary>Number of hard sectors found on the disk.</summary>
    public int HardSectorCount => _hsCount;
    private int _hsCount;
    private long _hsTicks; // flux ticks per hard sector

    private void EnsureHardSectors()
    {
        // The sector count is measured once per instance and reused; a value of 0 means not yet
        // measured.
        if (_hsCount > 0) return;
        // 500 ms window
        var probe = ReadRaw(0, (uint)(SampleFreq / 2));
        var (t, n) = DriveParams.HardSectors(probe);
        _hsCount = n;
        // Ticks per sector are one revolution divided by the hole count, e.g. 0.2 s × 72 MHz / 16
        // = 900,000.
        _hsTicks = (long)(t.RevolutionSeconds * SampleFreq / n);
    }

    /// <summary>Captures the current track. When <see cref="HardSectored"/> is set, the index-bounded
    /// revolution is taken from a read spanning all sector holes.</summary>
    public FluxTrack ReadTrack(int revs)
    {
        FluxTrack t;
        // With hard sectors every sector hole is an index pulse, so enough holes for all
        // revolutions plus one are read before the real revolution is picked out.
        if (_fake != null) t = _fake.Apply(ReadRaw(0, (uint)(_fake.ReadSeconds(revs) * SampleFreq)), revs, (_posCyl, _posHead));
        else if (HardSectored) { EnsureHardSectors(); t = DriveParams.HardSectors(ReadIndexed((_hsCount + 1) * (revs + 1))).Item1; }
        else t = ReadIndexed(revs);
        if (ReverseRead) t = C64Disk.Reverse(t);
        if (t.Index.Count > 1) LastRevSeconds = t.RevolutionSeconds;
        return FluxMonitor.Report(_posCyl, _posHead, t);
    }

    /// <summary>Reads until the given number of index marks have passed (revs+1).</summary>
    private FluxTrack ReadIndexed(int revs) => ReadRaw((ushort)(revs + 1), 0);

    private FluxTrack ReadRaw(ushort indexes, uint ticks)
    {
        Wake();
        var cmd = new byte[8];
        cmd[0] = ReadFlux; cmd[1] = 8;
        BitConverter.GetBytes(ticks).CopyTo(cmd, 2);
        BitConverter.GetBytes(indexes).CopyTo(cmd, 6);
        Send(cmd);
        var data = ReadStream();
        Send([GetFluxStatus, 2]);
        return Decode(data);
    }

    private static int Read28(byte[] d, ref int i)
    {
        // Each byte carries seven data bits in its upper bits (bit 0 is always set on the wire),
        // so four bytes give a 28-bit value.
        int v = (d[i] & 0xFE) >> 1 | (d[i + 1] & 0xFE) << 6 | (d[i + 2] & 0xFE) << 13 | (d[i + 3] & 0xFE) << 20;
        i += 4;
        return v;
    }

    private FluxTrack Decode(byte[] d)
    {
        var flux = new List<int>(d.Length);
        var index = new List<long>();
        long c = 0, total = 0;
        int i = 0, end = d.Length - 1;
        while (i < end)
        {
            byte b = d[i++];
            if (b == 255)
            {
                byte op = d[i++];
                if (op == OpIndex)
                {
                    int v = Read28(d, ref i);
                    // An index mark is placed at the running total plus pending space plus its own
                    // offset, without ending the current flux interval.
                    index.Add(total + c + v);
                    // The ticks after the index pulse up to the next flux edge are pre-subtracted,
                    // so each index position is measured from the previous index, not the stream
                    // start.
                    total = -(c + v);
                }
                else if (op == OpSpace) c += Read28(d, ref i);
                else throw new GreaseweazleException($"Ungültiger Opcode im Flux-Stream ({op}).");
            }
            else
            {
                // Bytes 250..254 start a two-byte interval: 250 + (b-250)*255 + next-1, so 250,1
                // gives 250 and 254,255 gives 1524; larger gaps arrive as OpSpace.
                long x = b < 250 ? b : 250 + (long)(b - 250) * 255 + d[i++] - 1;
                c += x;
                flux.Add((int)c);
                total += c;
                c = 0;
            }
        }
        return new FluxTrack { Flux = flux, Index = index, SampleFreq = SampleFreq };
    }

    private static void Write28(List<byte> o, long x)
    {
        // Bit 0 is forced to 1 so no byte of the value is 0, which would end the stream, or 255,
        // which would start an opcode.
        o.Add((byte)(1 | ((x << 1) & 0xFF)));
        o.Add((byte)(1 | ((x >> 6) & 0xFF)));
        o.Add((byte)(1 | ((x >> 13) & 0xFF)));
        o.Add((byte)(1 | ((x >> 20) & 0xFF)));
    }

    private List<byte> Encode(IEnumerable<int> flux, bool astable = false)
    {
        long space = (long)Math.Round(150e-6 * SampleFreq);
        long astablePeriod = (long)Math.Round(1.25e-6 * SampleFreq);
        long endMarker = (long)Math.Round(100e-6 * SampleFreq);
        var o = new List<byte>();
        // The end marker is appended as a final 100 µs interval after the last real flux.
        foreach (long f0 in flux.Select(x => (long)x).Append(endMarker))
        {
            // Zero or negative intervals cannot be encoded and are dropped.
            if (f0 <= 0) continue;
            if (f0 < 250) o.Add((byte)f0);
            else if (f0 > space && (astable || AstableWeakBits))
            {
                o.Add(255); o.Add(OpSpace); Write28(o, f0);
                o.Add(255); o.Add(OpAstable); Write28(o, astablePeriod);
            }
            else
            {
                // Intervals from 250 to 1524 ticks fit the two-byte form; f is the prefix offset,
                // e.g. 600 gives f=1 and bytes 251,96.
                long f = (f0 - 250) / 255;
                if (f < 5)
                {
                    o.Add((byte)(250 + f));
                    o.Add((byte)(1 + (f0 - 250) % 255));
                }
                else
                {
                    // Longer intervals go out as a space of f0-249 ticks followed by the single
                    // byte 249, which adds the remaining 249 ticks and ends the interval.
                    o.Add(255); o.Add(OpSpace); Write28(o, f0 - 249); o.Add(249);
                }
            }
        }
        // A zero byte ends the stream for the firmware.
        o.Add(0);
        return o;
    }

    public void WriteTrack(IEnumerable<int> flux, bool terminateAtIndex = true, bool astableGaps = false)
    {
        var data = Encode(flux, astableGaps).ToArray();
        // Byte 2 asks the firmware to start writing at the index pulse; byte 3 stops at the next
        // one.
        var cmd = new byte[8] { WriteFlux, 8, 1, (byte)(terminateAtIndex ? 1 : 0), 0, 0, 0, 0 };
        if (HardSectored)
        {
            EnsureHardSectors();
            // For hard-sectored disks the write start is delayed by one sector's worth of ticks
            // after the index.
            BitConverter.GetBytes((uint)_hsTicks).CopyTo(cmd, 4);
        }
        Wake();
        Send(cmd);
        _sp.Write(data, 0, data.Length);
        ReadExact(1); // underflow report, ignored
        Send([GetFluxStatus, 2]);
    }

    public void EraseTrack(double seconds = 0.25)
    {
        Wake();
        var cmd = new byte[6];
        cmd[0] = EraseFlux; cmd[1] = 6;
        BitConverter.GetBytes((uint)(seconds * SampleFreq)).CopyTo(cmd, 2);
        Send(cmd);
        ReadExact(1);
        Send([GetFluxStatus, 2]);
    }

    /// <summary>Writes one flux interval slightly longer than a revolution with astable gap filling,
    /// so the whole track between index marks is overwritten.</summary>
    public void EraseTrackHighFreq(double revolutionSeconds)
    {
        // 5 % over one revolution makes the write overlap its own start, so no part of the track
        // is left unwritten.
        long period = (long)(revolutionSeconds * 1.05 * SampleFreq);
        WriteTrack([(int)period], terminateAtIndex: true, astableGaps: true);
    }

    public void Dispose()
    {
        Release();
        try { _sp.Close(); } catch { }
        _sp.Dispose();
    }
}
