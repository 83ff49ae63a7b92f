| RetroFluxer boot sector for the Atari ST (atarist.bin), 512 bytes.
| InstallAtariBoot keeps bytes 8-29 of the disk (serial number and BPB) and sets the last
| word so that the sector's word sum is 0x1234, which makes TOS run it.
| InstallAtariRetroFluxerBoot stores the boot program (atarist2.bin, one sector) in a free
| cluster and patches its place big-endian into bytes 30-35: sector (from 1), track, side.
| The code from offset 36 reads that sector from drive A through the XBIOS call Floprd,
| runs it and returns to TOS.
| Build: m68k-linux-gnu-as -m68000 atarist.s -o atarist.o && m68k-linux-gnu-objcopy -O binary -j .text atarist.o atarist.bin

        .text
start:
        bra.s   loader                  | 60 22: jump over the BPB to offset 36
        .ascii  "RFLUXR"                | bytes 2-7
        .space  22                      | bytes 8-29: serial number and BPB (kept from the disk)
sector: .word   0                       | 30: first sector of the boot program (1-based)
track:  .word   0                       | 32: its track
side:   .word   0                       | 34: its side
loader:                                 | 36
        movem.l %d0-%d7/%a0-%a6,-(%sp)
        lea     -512(%sp),%sp           | buffer for the program on the stack
        movea.l %sp,%a5
        move.w  #1,-(%sp)               | count: one sector
        move.w  side(%pc),-(%sp)
        move.w  track(%pc),-(%sp)
        move.w  sector(%pc),-(%sp)
        clr.w   -(%sp)                  | drive A
        clr.l   -(%sp)                  | filler
        move.l  %a5,-(%sp)              | buffer
        move.w  #8,-(%sp)               | Floprd
        trap    #14
        lea     20(%sp),%sp
        tst.l   %d0
        bne.s   done                    | not readable: boot on without it
        jsr     (%a5)
done:
        lea     512(%sp),%sp
        movem.l (%sp)+,%d0-%d7/%a0-%a6
        rts
        .org    512
