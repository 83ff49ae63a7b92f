// Stand-in for the flux device (not part of the program): answers the commands of the class
// Greaseweazle (src/Services/Services.cs) as that class reads the replies.
using RetroFluxer.Services;

namespace RetroFluxer.Stubs;

/// <summary>
/// The device's side of the link. Each command is acknowledged with its command byte and a status
/// (the index of Greaseweazle.AckText). Drive A (unit 0) is attached, drive B (unit 1) when it is
/// given a disk at the start; each disk is the program's virtual drive on a flux image, or none.
/// </summary>
public sealed partial class Device(PseudoTerminal pty)
{
    private const byte GetInfo = 0, Seek = 2, Head = 3, Motor = 6, ReadFlux = 7, WriteFlux = 8, GetFluxStatus = 9,
        Select = 12, Deselect = 13, SetBusType = 14, SetPinLevel = 15, Reset = 16, EraseFlux = 17, GetPin = 20;
    private const byte OpIndex = 1, OpSpace = 2, OpAstable = 3;
    private const byte Okay = 0, BadCommand = 1, NoIndex = 2, NoTrack0 = 3, NoUnit = 7, NoBus = 8, BadUnit = 9, BadPin = 10;
    private const uint SampleFreq = 72_000_000;
    private const int DiskChange = 34;

    private readonly object _lock = new();
    /// <summary>The disks of drive A and drive B.</summary>
    private readonly IFluxDevice?[] _disks = new IFluxDevice?[2];
    private bool _driveB;
    private int _bus, _unit = -1, _head;
    /// <summary>Each drive's head has its own cylinder; the side line is common to both.</summary>
    private readonly int[] _cyl = new int[2];
    private readonly bool[] _motor = new bool[2];
    /// <summary>Set when the disk is taken out (and at power-on); cleared by a step with a disk in.
    /// The /DiskChange line reads low while it is set.</summary>
    private bool _changed = true;

    private bool Attached(int unit) => unit == 0 || unit == 1 && _driveB;

    /// <summary>The disk in the selected drive.</summary>
    private IFluxDevice? Disk => Attached(_unit) ? _disks[_unit] : null;

    private bool Spinning => Attached(_unit) && _motor[_unit] && Disk != null;

    /// <summary>Opens the flux image (a new one when the file doesn't exist) as the disk in drive
    /// A (unit 0) or B (unit 1); Disk.cs, which needs VirtualFluxDevice.</summary>
    partial void OpenImage(string path, int unit);

    /// <summary>Saves what was written to the disks into their flux images.</summary>
    partial void SaveImage();

    public void Insert(string path)
    {
        lock (_lock)
        {
            Eject();
            OpenImage(path, 0);
            _disks[0]?.SeekTo(_cyl[0], _head);
        }
    }

    /// <summary>Attaches drive B with this disk, which stays in it until the stand-in stops.</summary>
    public void AttachB(string path)
    {
        lock (_lock)
        {
            _driveB = true;
            OpenImage(path, 1);
        }
    }

    /// <summary>Takes the disk out of drive A; the virtual drive saves its image when disposed.</summary>
    public void Eject()
    {
        lock (_lock)
        {
            _disks[0]?.Dispose();
            _disks[0] = null;
            _changed = true;
        }
    }

    /// <summary>Takes the disks out of both drives, saving them.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            Eject();
            _disks[1]?.Dispose();
            _disks[1] = null;
        }
    }

    /// <summary>Answers the commands until the process ends.</summary>
    public void Run()
    {
        while (true)
        {
            byte cmd = pty.ReadByte(), len = pty.ReadByte();
            var p = new byte[Math.Max(0, len - 2)];
            for (int i = 0; i < p.Length; i++) p[i] = pty.ReadByte();
            lock (_lock) Answer(cmd, p);
        }
    }

    private void Ack(byte cmd, byte status, byte[]? more = null) => pty.Write([cmd, status, .. more ?? []]);

    private byte UnitStatus(int unit) => _bus == 0 ? NoBus : unit > (_bus == 1 ? 1 : 3) ? BadUnit : Okay;

    private void Answer(byte cmd, byte[] p)
    {
        switch (cmd)
        {
            case GetInfo when p[0] == 0:
                // Firmware 1.0, byte 2 non-zero (the main firmware, not the bootloader), the sample
                // frequency, model 4 (V4).
                var info = new byte[32];
                info[0] = 1; info[2] = 1; info[8] = 4;
                BitConverter.GetBytes(SampleFreq).CopyTo(info, 4);
                Ack(cmd, Okay, info);
                break;
            case SetBusType: // 1: IBM PC (units 0, 1), 2: Shugart (units 0..3)
                _bus = p[0] is 1 or 2 ? p[0] : 0;
                Ack(cmd, _bus == 0 ? BadCommand : Okay);
                break;
            case Select:
                var s = UnitStatus(p[0]);
                if (s == Okay) _unit = p[0];
                Ack(cmd, s);
                break;
            case Deselect:
                _unit = -1;
                // A job lets go of the drive at its end, so what it wrote is saved here.
                SaveImage();
                Ack(cmd, Okay);
                break;
            case Motor:
                s = UnitStatus(p[0]);
                if (s == Okay && Attached(p[0])) _motor[p[0]] = p[1] != 0;
                Ack(cmd, s);
                break;
            case Seek:
                // No drive answers on the other units, so their track 0 is never found.
                if (!Attached(_unit)) { Ack(cmd, _unit < 0 ? NoUnit : NoTrack0); break; }
                _cyl[_unit] = (sbyte)p[0];
                // A step with a disk in drive A clears its disk-change line.
                if (_unit == 0 && _disks[0] != null) _changed = false;
                Disk?.SeekTo(_cyl[_unit], _head);
                Ack(cmd, Okay);
                break;
            case Head:
                if (_unit < 0) { Ack(cmd, NoUnit); break; }
                _head = p[0];
                if (Attached(_unit)) Disk?.SeekTo(_cyl[_unit], _head);
                Ack(cmd, Okay);
                break;
            case SetPinLevel:
                Ack(cmd, Okay);
                break;
            case GetPin: // the acknowledge, then the pin level
                if (p[0] == DiskChange) Ack(cmd, Okay, [(byte)(_unit == 0 && _changed ? 0 : 1)]);
                else Ack(cmd, BadPin);
                break;
            case Reset:
                _bus = 0; _unit = -1; _motor[0] = _motor[1] = false;
                Ack(cmd, Okay);
                break;
            case ReadFlux:
                uint ticks = BitConverter.ToUInt32(p, 0);
                int indexes = BitConverter.ToUInt16(p, 4);
                // Without a turning disk no index pulse comes, so a read bounded by them fails.
                if (_unit < 0) Ack(cmd, NoUnit);
                else if (indexes > 0 && !Spinning) Ack(cmd, NoIndex);
                else Ack(cmd, Okay, Capture(ticks, indexes));
                break;
            case GetFluxStatus:
                Ack(cmd, Okay);
                break;
            case WriteFlux:
                // p[0]: start at the index pulse, p[1]: stop at the next one.
                if (_unit < 0) { Ack(cmd, NoUnit); break; }
                if (p[0] != 0 && !Spinning) { Ack(cmd, NoIndex); break; }
                Ack(cmd, Okay);
                var (flux, astable) = ReadWriteStream();
                if (Spinning) Disk!.WriteTrack(flux, p[1] != 0, astable);
                pty.Write([0]); // no underflow
                break;
            case EraseFlux:
                if (_unit < 0) { Ack(cmd, NoUnit); break; }
                Ack(cmd, Okay);
                if (Spinning) Disk!.EraseTrack(BitConverter.ToUInt32(p, 0) / (double)SampleFreq);
                pty.Write([0]);
                break;
            default:
                Ack(cmd, BadCommand);
                break;
        }
    }

    /// <summary>The flux stream of a read, as Greaseweazle.Decode reads it: bounded by a number of
    /// index pulses or by ticks, ended by a zero byte. The capture starts at an index pulse.</summary>
    private byte[] Capture(uint ticks, int indexes)
    {
        var o = new List<byte>();
        if (Spinning)
        {
            // The virtual drive gives whole revolutions from the index on: indexes-1 of them, or as
            // many as cover the ticks.
            var t = Disk!.ReadTrack(Math.Max(1, indexes - 1));
            if (indexes == 0 && ticks > t.Index[1]) t = Disk.ReadTrack((int)(ticks / t.Index[1]) + 1);
            var idx = new List<long>();
            long a = 0;
            foreach (var d in t.Index) idx.Add(a += d);
            int count = indexes > 0 ? indexes : idx.Count;
            long end = indexes > 0 ? idx[count - 1] : ticks;
            long at = 0, last = 0; // now and the last flux transition sent
            int k = 0;
            foreach (var f in t.Flux)
            {
                at += f;
                for (; k < count && idx[k] < at && idx[k] <= end; k++) Index(o, idx[k] - last);
                if (at > end) break;
                if (at > last) Interval(o, at - last);
                last = at;
            }
            for (; k < count && idx[k] <= end; k++) Index(o, idx[k] - last);
        }
        o.Add(0);
        return o.ToArray();
    }

    private static void Index(List<byte> o, long sinceFlux) { o.Add(255); o.Add(OpIndex); Put28(o, sinceFlux); }

    private static void Interval(List<byte> o, long x)
    {
        if (x < 250) o.Add((byte)x);
        else if (x <= 1524) { o.Add((byte)(250 + (x - 250) / 255)); o.Add((byte)(1 + (x - 250) % 255)); }
        else { o.Add(255); o.Add(OpSpace); Put28(o, x - 249); o.Add(249); }
    }

    /// <summary>Seven bits a byte in bits 1..7, bit 0 set.</summary>
    private static void Put28(List<byte> o, long x)
    {
        o.Add((byte)(1 | (x << 1) & 0xFE));
        for (int s = 6; s <= 20; s += 7) o.Add((byte)(1 | (x >> s) & 0xFE));
    }

    private int Get28()
    {
        int v = 0;
        for (int s = 0; s < 28; s += 7) v |= (pty.ReadByte() >> 1) << s;
        return v;
    }

    /// <summary>The flux of a write, as Greaseweazle.Encode sends it, up to its zero byte. A gap
    /// filled by the astable oscillator counts as one interval.</summary>
    private (List<int> Flux, bool Astable) ReadWriteStream()
    {
        var flux = new List<int>();
        bool astable = false;
        long c = 0;
        for (byte b; (b = pty.ReadByte()) != 0;)
        {
            if (b == 255)
            {
                byte op = pty.ReadByte();
                int v = Get28();
                if (op == OpSpace) c += v;
                else if (op == OpAstable) { flux.Add((int)c); c = 0; astable = true; }
            }
            else
            {
                flux.Add((int)(c + (b < 250 ? b : 250 + (b - 250) * 255 + pty.ReadByte() - 1)));
                c = 0;
            }
        }
        return (flux, astable);
    }
}
