| RetroFluxer boot program for the Atari ST (atarist2.bin), loaded and called by the boot
| sector (atarist.bin) from a cluster near the end of the disk. It prints one line through
| GEMDOS Cconws and returns.
| Build: m68k-linux-gnu-as -m68000 atarist2.s -o atarist2.o && m68k-linux-gnu-objcopy -O binary -j .text atarist2.o atarist2.bin

        .text
start:
        pea     text(%pc)
        move.w  #9,-(%sp)               | Cconws
        trap    #1
        addq.l  #6,%sp
        rts
text:
        .asciz  "\r\nDisk formatted with RetroFluxer\r\n"
        .even
