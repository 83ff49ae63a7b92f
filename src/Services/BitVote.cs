using System;
using System.Collections.Generic;

namespace RetroFluxer.Services
{
    /// <summary>
    /// Collects several decoded copies of the same track and merges them into one majority-voted bit
    /// stream. Each copy is aligned block by block against a reference copy before it votes; a few
    /// copies are tried in turn as the reference until the check accepts the result.
    /// </summary>
    internal sealed class BitVote
    {
        /// <summary>
        /// Up to 60 copies are kept; at most five of them serve in turn as the reference. Blocks of
        /// 96 bits are aligned with a shift search of up to three bits either way.
        /// </summary>
        private const int MaxCopies = 60, Refs = 5, Block = 96, Shift = 3;
        private readonly List<byte[]> _copies = new();
        private int _next;

        public int Count => _copies.Count;

        /// <summary>Keeps the most recent copies; once the list is full, the oldest one is overwritten.</summary>
        public void Add(byte[] raw)
        {
            if (_copies.Count < MaxCopies) _copies.Add(raw);
            else { _copies[_next] = raw; _next = (_next + 1) % MaxCopies; }
        }

        /// <summary>
        /// The check gets each merged stream and returns the decoded result or null; the first
        /// non-null result wins.
        /// </summary>
        public byte[]? Solve(Func<byte[], byte[]?> check)
        {
            // With fewer than three copies a majority vote cannot outvote a single bad read.
            if (_copies.Count < 3) return null;
            int refs = Math.Min(Refs, _copies.Count);
            for (int r = 0; r < refs; r++)
            {
                // The references are spread evenly over the ring, starting at the oldest copy.
                // With 60 copies and _next = 0 they are copies 0, 12, 24, 36 and 48.
                var recovered = check(Merge(_copies[(_copies.Count * r / refs + _next) % _copies.Count]));
                if (recovered != null) return recovered;
            }
            return null;
        }

        private byte[] Merge(byte[] r)
        {
            int n = r.Length;
            var votes = new int[n];
            foreach (var copy in _copies)
            {
                // The offset found for one block is the starting point for the next, so a slow
                // drift between reads is followed block by block.
                int off = 0;
                for (int start = 0; start < n; start += Block)
                {
                    int end = Math.Min(n, start + Block);
                    int bestOff = off, bestGood = -1;
                    // The reference itself needs no search and votes at offset 0.
                    if (copy != r)
                        for (int k = 0; k <= 2 * Shift; k++)
                        {
                            // Nearer offsets are tried first; with equal scores the strict
                            // comparison below keeps the smallest shift.
                            int o = off + ((k & 1) == 0 ? k / 2 : -(k + 1) / 2);   // 0,+1,-1,+2,-2,...
                            int good = 0;
                            for (int i = start; i < end; i++)
                            {
                                int j = i + o;
                                if (j >= 0 && j < copy.Length && copy[j] == r[i]) good++;
                            }
                            if (good > bestGood) { bestGood = good; bestOff = o; }
                            // If the current offset already matches 95 % of the block (91 of 96
                            // bits), the search stops early.
                            if (k == 0 && good >= (end - start) * 19 / 20) break;
                        }
                    off = bestOff;
                    for (int i = start; i < end; i++)
                    {
                        int j = i + off;
                        // Bits that fall outside the copy do not vote, so a shifted copy never
                        // pads the result with guessed bits.
                        if (j >= 0 && j < copy.Length) votes[i] += copy[j] == 1 ? 1 : -1;
                    }
                }
            }
            var outBits = new byte[n];
            // On a tie the reference bit decides.
            for (int i = 0; i < n; i++) outBits[i] = votes[i] > 0 || (votes[i] == 0 && r[i] == 1) ? (byte)1 : (byte)0;
            return outBits;
        }
    }
}
