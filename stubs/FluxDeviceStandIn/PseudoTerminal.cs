// Stand-in for the flux device (not part of the program): the serial link, as a pseudo-terminal.
using System.Runtime.InteropServices;

namespace RetroFluxer.Stubs;

/// <summary>
/// The master side of a pseudo-terminal; its slave side is the serial port that the program opens.
/// </summary>
public sealed class PseudoTerminal
{
    private const int ReadWrite = 2, NoCtty = 0x100, Now = 0, Interrupted = 4;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, ref byte buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, ref byte buf, nint count);

    private readonly int _fd;
    private readonly byte[] _buf = new byte[1 << 16];
    private int _pos, _len;

    /// <summary>The slave side: the port to hand to the program.</summary>
    public string SlavePath { get; }

    public PseudoTerminal()
    {
        _fd = posix_openpt(ReadWrite | NoCtty);
        if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0) throw new IOException($"posix_openpt: error {Marshal.GetLastPInvokeError()}");
        SlavePath = Marshal.PtrToStringAnsi(ptsname(_fd))!;
        // Raw mode: no echo, no line editing, no translation of bytes in either direction.
        var tio = new byte[256]; // larger than struct termios
        tcgetattr(_fd, tio);
        cfmakeraw(tio);
        tcsetattr(_fd, Now, tio);
        // The slave side is held open here as well, so that the program closing and reopening the
        // port (Greaseweazle.ResetComms) never leaves the master without a slave, which would make
        // its reads fail.
        open(SlavePath, ReadWrite | NoCtty);
    }

    public byte ReadByte()
    {
        while (_pos == _len)
        {
            var n = read(_fd, ref _buf[0], _buf.Length);
            if (n < 0 && Marshal.GetLastPInvokeError() != Interrupted) throw new IOException($"read: error {Marshal.GetLastPInvokeError()}");
            _pos = 0; _len = (int)Math.Max(0, n);
        }
        return _buf[_pos++];
    }

    public void Write(byte[] data)
    {
        for (int off = 0; off < data.Length;)
        {
            var n = write(_fd, ref data[off], data.Length - off);
            if (n < 0 && Marshal.GetLastPInvokeError() != Interrupted) throw new IOException($"write: error {Marshal.GetLastPInvokeError()}");
            off += (int)Math.Max(0, n);
        }
    }
}
