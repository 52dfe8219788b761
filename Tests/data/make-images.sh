#!/usr/bin/env bash
# Makes the test disk images (gzipped .vhd files beside this script). Needs root, fuse and a loop device, and
# Debian's fdisk, dosfstools, mtools, ntfs-3g, exfat-fuse, exfatprogs and qemu-utils.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'fusermount -u "$work/mnt" 2>/dev/null || true; rm -rf "$work"' EXIT
cd "$work"
mkdir mnt content
export MTOOLS_SKIP_CHECK=1

# The files every partition holds. FAT32 needs 65525 clusters at least, so its partitions are 34 MiB.
head -c 300 /dev/urandom | base64 > content/small.txt                    # resident in an NTFS record
head -c 40000 /dev/urandom > content/first.bin
head -c 40000 /dev/urandom > content/gap.bin
head -c 40000 /dev/urandom > content/after.bin
head -c 200000 /dev/urandom > content/big.bin                             # written into a gap: fragmented
printf 'this file is deleted\n' > content/deleted.txt
printf 'a name over fifteen characters\n' > "content/A long file name.txt"
# A recycle-bin pair: $I holds the original path from byte 24 on (UTF-16).
head -c 5000 /dev/urandom > 'content/$R1A2B3C.txt'
python3 - content/'$I1A2B3C.txt' 'C:\docs\report.txt' <<'PY'
import struct, sys
path = sys.argv[2].encode('utf-16-le').ljust(520, b'\0')
open(sys.argv[1], 'wb').write(struct.pack('<qqq', 1, 5000, 0) + path)
PY

fill_mounted() { # $1: mount point. The volume is filled, then the gap and 160 KiB at the fill's end are freed,
                 # so that big.bin must take both: it is fragmented. The deleted file comes last, so nothing reuses it.
    mkdir -p "$1/docs/nested" "$1/empty" "$1/\$RECYCLE.BIN/S-1-5-21-1"
    cp content/small.txt "content/A long file name.txt" "$1/docs/"
    cp content/first.bin content/gap.bin content/after.bin "$1/docs/nested/"
    cp content/'$I1A2B3C.txt' content/'$R1A2B3C.txt' "$1/\$RECYCLE.BIN/S-1-5-21-1/"; sync
    dd if=/dev/zero of="$1/fill.bin" bs=64k status=none 2>/dev/null || true; sync
    rm "$1/docs/nested/gap.bin"; truncate -s -160K "$1/fill.bin"; sync
    cp content/big.bin "$1/docs/nested/"; sync
    cp content/deleted.txt "$1/docs/"; sync; rm "$1/docs/deleted.txt"
}

fill_fat() { # $1: image; as fill_mounted, with mtools
    mmd -i "$1" ::docs ::docs/nested ::empty '::$RECYCLE.BIN' '::$RECYCLE.BIN/S-1-5-21-1'
    mcopy -i "$1" content/small.txt "content/A long file name.txt" ::docs/
    mcopy -i "$1" content/first.bin content/gap.bin content/after.bin ::docs/nested/
    mcopy -i "$1" content/'$I1A2B3C.txt' content/'$R1A2B3C.txt' '::$RECYCLE.BIN/S-1-5-21-1/'
    truncate -s $(( $(mdir -i "$1" :: | grep "bytes free" | tr -dc 0-9) - 163840 - 2048 )) fill.bin
    mcopy -i "$1" fill.bin ::; rm fill.bin
    mdel -i "$1" ::docs/nested/gap.bin
    mcopy -i "$1" content/big.bin ::docs/nested/
    mcopy -i "$1" content/deleted.txt ::docs/
    mdel -i "$1" ::docs/deleted.txt
}

make_ntfs() { # $1: image, $2: size in MiB
    truncate -s "$2M" "$1"; mkntfs -F -Q -q -L NTFSVOL "$1" 2>/dev/null
    ntfs-3g "$1" mnt; fill_mounted mnt; fusermount -u mnt
}
make_fat() { # $1: image, $2: size in MiB, $3: 16 or 32
    truncate -s "$2M" "$1"; mkfs.fat -F "$3" -s 1 -n "FAT$3VOL" "$1" >/dev/null 2>&1; fill_fat "$1"
}
make_exfat() { # $1: image, $2: size in MiB
    truncate -s "$2M" "$1"; mkfs.exfat -L EXFATVOL "$1" >/dev/null
    loop=$(losetup -f --show "$1"); mount.exfat-fuse "$loop" mnt >/dev/null; fill_mounted mnt
    fusermount -u mnt; losetup -d "$loop"
}

put() { # $1: disk, $2: partition image, $3: start sector
    dd if="$2" of="$1" bs=512 seek="$3" conv=notrunc status=none
}

vhd() { # $1: raw disk, $2: name, $3: fixed or dynamic
    qemu-img convert -f raw -O vpc -o subformat="$3" "$1" "$2.vhd"
    gzip -9 -n -c "$2.vhd" > "$here/$2.vhd.gz"
}

make_ntfs ntfs.img 8; make_fat fat32.img 34 32; make_exfat exfat.img 8; make_fat fat16.img 8 16

# MBR: NTFS, FAT32, exFAT primaries, and an extended partition holding a FAT16 logical one.
truncate -s 62M mbr.raw
sfdisk -q mbr.raw <<'SF'
label: dos
start=2048, size=16384, type=7
start=18432, size=69632, type=c
start=88064, size=16384, type=7
start=104448, size=20480, type=5
start=106496, size=16384, type=e
SF
put mbr.raw ntfs.img 2048; put mbr.raw fat32.img 18432; put mbr.raw exfat.img 88064; put mbr.raw fat16.img 106496
vhd mbr.raw mbr fixed
vhd mbr.raw mbr-dynamic dynamic

# GPT: NTFS, FAT32 and exFAT.
truncate -s 52M gpt.raw
sfdisk -q gpt.raw <<'SF'
label: gpt
start=2048, size=16384, type=EBD0A0A2-B9E5-4433-87C0-68B6B72699C7, name="ntfs"
start=18432, size=69632, type=EBD0A0A2-B9E5-4433-87C0-68B6B72699C7, name="fat32"
start=88064, size=16384, type=EBD0A0A2-B9E5-4433-87C0-68B6B72699C7, name="exfat"
SF
put gpt.raw ntfs.img 2048; put gpt.raw fat32.img 18432; put gpt.raw exfat.img 88064
vhd gpt.raw gpt fixed

# Lost: NTFS and FAT32 side by side, the FAT32 entry zeroed in the MBR.
truncate -s 44M lost.raw
sfdisk -q lost.raw <<'SF'
label: dos
start=2048, size=16384, type=7
start=18432, size=69632, type=c
SF
put lost.raw ntfs.img 2048; put lost.raw fat32.img 18432
dd if=/dev/zero of=lost.raw bs=1 seek=$((0x1CE)) count=16 conv=notrunc status=none
vhd lost.raw lost fixed

# The files the images hold, to compare exports with.
cp content/small.txt content/big.bin content/first.bin "content/A long file name.txt" "$here/"
