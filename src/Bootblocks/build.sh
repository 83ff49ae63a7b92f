#!/bin/sh
# Assembles the boot blocks (Debian: binutils-m68k-linux-gnu). The .bin files are committed.
set -e
cd "$(dirname "$0")"
for n in amiga atarist atarist2; do
    m68k-linux-gnu-as -m68000 "$n.s" -o "/tmp/$n.o"
    m68k-linux-gnu-objcopy -O binary -j .text "/tmp/$n.o" "$n.bin"
    rm "/tmp/$n.o"
done
