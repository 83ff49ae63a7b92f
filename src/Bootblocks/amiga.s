| RetroFluxer boot code for the Amiga boot block (amiga.bin).
| BlankImage.RetroFluxerBoot places it at offset 12 of the 1024-byte boot block, after the
| DOS type, the checksum and the root block pointer; InstallAmigaBoot sets the checksum.
| Kickstart enters it with ExecBase in a6 and the trackdisk IOStdReq in a1. Like the
| standard boot block it finds the dos.library resident and returns its init routine in a0
| with d0 = 0, so AmigaDOS starts as usual; d0 = -1 makes Kickstart show the boot failure.
| The line of text after the code marks the block as the program's own.
| Build: m68k-linux-gnu-as -m68000 amiga.s -o amiga.o && m68k-linux-gnu-objcopy -O binary -j .text amiga.o amiga.bin

        .text
start:
        lea     dosname(%pc),%a1
        jsr     -96(%a6)                | FindResident(name)
        tst.l   %d0
        beq.s   fail
        movea.l %d0,%a0
        movea.l 22(%a0),%a0             | rt_Init
        moveq   #0,%d0
        rts
fail:
        moveq   #-1,%d0
        rts
dosname:
        .asciz  "dos.library"
        .asciz  "Disk formatted with RetroFluxer"
        .even
