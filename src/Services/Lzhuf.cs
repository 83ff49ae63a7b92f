/*
 * Decompresses LZHUF data. An adaptive Huffman tree decodes each symbol bit by bit: symbols below
 * 256 are literal bytes, and higher ones are match lengths followed by a position coded through
 * DCode and DLen. Each symbol is passed to Tree.Update before the next is read, so the tree must
 * change exactly as the encoder's did.
 */
using System;
using System.Collections.Generic;

namespace RetroFluxer.Services;

public static class Lzhuf
{
    const int N = 4096;
    const int F = 60;
    const int Threshold = 2;
    /// <summary>
    /// With these constants NChar is 314 (256 literals plus 58 lengths), T is 627 nodes and R, the
    /// root, is 626.
    /// </summary>
    const int NChar = 256 - Threshold + F;
    const int T = NChar * 2 - 1;
    const int R = T - 1;
    const int MaxFreq = 0x8000;

    /// <summary>
    /// Repeats each head value n times, then writes consecutive codes from 4, each as many times as
    /// its group's count; DCode gets 80 head bytes plus 64, 48, 48 and 16, so 256 entries.
    /// </summary>
    static byte[] Build((int v, int n)[] head, params int[] rest)
    {
        var l = new List<byte>();
        foreach (var (v, n) in head)
        {
            for (int k = 0; k < n; k++) l.Add((byte)v);
        }
        int code = 4;
        for (int i = 0; i < rest.Length; i += 2)
        {
            for (int g = 0; g < rest[i]; g++, code++)
            {
                for (int k = 0; k < rest[i + 1]; k++) l.Add((byte)code);
            }
        }
        return l.ToArray();
    }

    static byte[] Lens()
    {
        var l = new List<byte>();
        var seed = new (int v, int n)[] { (3, 32), (4, 48), (5, 64), (6, 48), (7, 48), (8, 16) };
        foreach (var (v, n) in seed) for (int i = 0; i < n; i++) l.Add((byte)v);
        return l.ToArray();
    }

    public static readonly byte[] DCode = Build(new[] { (0, 32), (1, 16), (2, 16), (3, 16) }, 8, 8, 12, 4, 24, 2, 16, 1);
    /// <summary>
    /// Also 256 entries, so any byte from gbyte indexes both tables.
    /// </summary>
    public static readonly byte[] DLen = Lens();

    /// <summary>
    /// Leaves are Son values of T or more (symbol plus T); an internal node's Son is the first of
    /// two adjacent children, and Freq stays in non-decreasing order.
    /// </summary>
    public sealed class Tree
    {
        public readonly ushort[] Freq = new ushort[T + 1];
        public readonly short[] Prnt = new short[T + NChar];
        public readonly short[] Son = new short[T];

        public Tree()
        {
            int i;
            for (i = 0; i < NChar; i++)
            {
                Freq[i] = 1;
                Son[i] = (short)(i + T);
                Prnt[i + T] = (short)i;
            }
            int j = 0;
            for (int k = NChar; k <= R; k++)
            {
                Freq[k] = (ushort)(Freq[j] + Freq[j + 1]);
                Son[k] = (short)j;
                Prnt[j] = Prnt[j + 1] = (short)k;
                j += 2;
            }
            // The sentinel stops Update's upward scan inside the array, and the root's parent of 0
            // ends Update's climb.
            Freq[T] = 0xFFFF;
            Prnt[R] = 0;
        }

        /// <summary>
        /// Moves every leaf to the front with its count halved and rounded up, rebuilds the
        /// internal nodes in sorted position by shifting Freq and Son, then recomputes every parent
        /// link.
        /// </summary>
        void Reconst()
        {
            int j = 0;
            for (int i = 0; i < T; i++)
            {
                if (Son[i] >= T)
                {
                    Freq[j] = (ushort)((Freq[i] + 1) / 2);
                    Son[j] = Son[i];
                    j++;
                }
            }
            int c = 0;
            for (int i = NChar; i < T; i++)
            {
                int head;
                ushort f = Freq[i] = (ushort)(Freq[c] + Freq[c + 1]);
                head = i - 1;
                while (f < Freq[head]) head--;
                head++;
                int l = i - head;
                Array.Copy(Freq, head, Freq, head + 1, l);
                Freq[head] = f;
                Array.Copy(Son, head, Son, head + 1, l);
                Son[head] = (short)c;
                c += 2;
            }
            for (int i = 0; i < T; i++)
            {
                int k = Son[i];
                if (k >= T) Prnt[k] = (short)i;
                else Prnt[k] = Prnt[k + 1] = (short)i;
            }
        }

        /// <summary>
        /// Raises counts from the symbol's leaf to the root; when a count passes its neighbour, the
        /// node swaps with the last smaller-count node so order holds, and both nodes' children get
        /// new parent links.
        /// </summary>
        public void Update(int c)
        {
            if (Freq[R] == MaxFreq) Reconst();
            c = Prnt[c + T];
            do
            {
                int k = ++Freq[c];
                int head = c + 1;
                if (k > Freq[head])
                {
                    while (k > Freq[++head]) { }
                    head--;
                    Freq[c] = Freq[head];
                    Freq[head] = (ushort)k;
                    int l = Son[c];
                    Prnt[l] = (short)head;
                    if (l < T) Prnt[l + 1] = (short)head;
                    int h = Son[head]; Son[head] = (short)l;
                    Prnt[h] = (short)c;
                    if (h < T) Prnt[h + 1] = (short)c;
                    Son[c] = (short)h;
                    c = head;
                }
                c = Prnt[c];
            }
            while (c != 0);
        }
    }

    struct BitReader
    {
        public byte[] input;
        public int pos;
        public int getbuf;
        public int getlen;
        public bool eof;
    }

    /// <summary>
    /// Shifts a byte in just below the pending bits of the 16-bit window, leaving at least 8 bits
    /// available.
    /// </summary>
    static void fillbuf(ref BitReader a)
    {
        if (a.getlen > 8) return;
        int t;
        // Past the end, zero bytes are supplied and eof is set; the decode loop then runs only
        // while bits from the real input are still pending.
        if (a.pos < a.input.Length) t = a.input[a.pos]; else { a.eof = true; t = 0; }
        a.pos++;
        a.getbuf |= t << (8 - a.getlen);
        a.getlen += 8;
    }

    static int gbit(ref BitReader a)
    {
        fillbuf(ref a);
        int i = a.getbuf;
        a.getbuf = (a.getbuf << 1) & 0xFFFF;
        a.getlen--;
        return (i >> 15) & 1;
    }

    static int gbyte(ref BitReader a)
    {
        fillbuf(ref a);
        int i = a.getbuf;
        a.getbuf = (a.getbuf << 8) & 0xFFFF;
        a.getlen -= 8;
        return (i >> 8) & 0xFF;
    }

    /// <summary>Decompress LZHUF data (adaptive Huffman coding over a 4 KB sliding window).</summary>
    public static byte[] Decode(ReadOnlySpan<byte> src)
    {
        var a = new BitReader { input = src.ToArray() };
        var tree = new Tree();
        var buffer = new byte[N];
        // The first N - F slots start as spaces and writing begins at N - F, so early matches may
        // copy spaces.
        Array.Fill(buffer, (byte)' ', 0, N - F);
        int r = N - F;
        var output = new List<byte>(a.input.Length * 3);
        while (!a.eof || a.getlen > 8 * (a.pos - a.input.Length))
        {
            // Adds each bit to the child-pair index to pick a child, until a Son value of T or
            // more marks a leaf.
            int c = tree.Son[R];
            while (c < T)
            {
                c += gbit(ref a);
                c = tree.Son[c];
            }
            c -= T;
            tree.Update(c);
            if (c < 256)
            {
                output.Add((byte)c);
                buffer[r++] = (byte)c;
                r &= N - 1;
            }
            else
            {
                // This byte gives the upper 6 position bits from DCode, and DLen minus 2 more bits
                // are shifted in; only the low 6 bits are kept.
                int i = gbyte(ref a);
                int j = DCode[i] << 6;
                int l = DLen[i] - 2;
                while (l-- > 0) i = (i << 1) + gbit(ref a);
                i = (i & 0x3F) | j;
                // The match starts i + 1 bytes behind the write position, wrapped by the mask; r =
                // 10, i = 20 gives 4085.
                int rr = r - i - 1 & (N - 1);
                // Symbol 256 gives length 3; symbol 313 gives 60, equal to F.
                l = c - 255 + Threshold;
                for (int k = 0; k < l; k++)
                {
                    byte ch = buffer[rr + k & (N - 1)];
                    output.Add(ch);
                    buffer[r++] = ch;
                    r &= N - 1;
                }
            }
        }
        return output.ToArray();
    }
}
