#!/usr/bin/env bash
# Makes the test disk images (gzipped .vhd files beside this script). Needs root, fuse and a loop device, and
# Debian's fdisk, dosfstools, mtools, ntfs-3g, exfat-fuse, exfatprogs, imagemagick and qemu-utils.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'fusermount -u "$work/mnt" 2>/dev/null || true; rm -rf "$work"' EXIT
cd "$work"
mkdir mnt content
export MTOOLS_SKIP_CHECK=1 TZ=UTC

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
printf 'no pair\n' > 'content/$I1A2B3C'                                 # an $I whose $R is gone, shorter than $R1A2B3C.txt
python3 - content/'$I1A2B3C.txt' 'C:\docs\report.txt' <<'PY'
import struct, sys
path = sys.argv[2].encode('utf-16-le').ljust(520, b'\0')
open(sys.argv[1], 'wb').write(struct.pack('<qqq', 1, 5000, 0) + path)
PY
touch -d '2024-05-06 07:08:54' content/small.txt                          # kept by every copy: FAT holds 27 for 54 s

fill_mounted() { # $1: mount point. The volume is filled, then the gap and 160 KiB at the fill's end are freed,
                 # so that big.bin must take both: it is fragmented. The deleted file comes last, so nothing reuses it.
    mkdir -p "$1/docs/nested" "$1/empty" "$1/\$RECYCLE.BIN/S-1-5-21-1"
    cp -p content/small.txt "content/A long file name.txt" "$1/docs/"
    cp content/first.bin content/gap.bin content/after.bin "$1/docs/nested/"
    cp content/'$I1A2B3C.txt' content/'$R1A2B3C.txt' content/'$I1A2B3C' "$1/\$RECYCLE.BIN/S-1-5-21-1/"; sync
    dd if=/dev/zero of="$1/fill.bin" bs=64k status=none 2>/dev/null || true; sync
    rm "$1/docs/nested/gap.bin"; truncate -s -160K "$1/fill.bin"; sync
    cp content/big.bin "$1/docs/nested/"; sync
    cp content/deleted.txt "$1/docs/"; sync; rm "$1/docs/deleted.txt"
}

fill_fat() { # $1: image; as fill_mounted, with mtools
    mmd -i "$1" ::docs ::docs/nested ::empty '::$RECYCLE.BIN' '::$RECYCLE.BIN/S-1-5-21-1'
    mcopy -m -i "$1" content/small.txt "content/A long file name.txt" ::docs/
    mattrib -a -i "$1" ::docs/small.txt                                   # attribute byte 0: entries after it are read
    mcopy -i "$1" content/first.bin content/gap.bin content/after.bin ::docs/nested/
    mcopy -i "$1" content/'$I1A2B3C.txt' content/'$R1A2B3C.txt' content/'$I1A2B3C' '::$RECYCLE.BIN/S-1-5-21-1/'
    truncate -s $(( $(mdir -i "$1" :: | grep "bytes free" | tr -dc 0-9) - 163840 - 2048 )) fill.bin
    mcopy -i "$1" fill.bin ::; rm fill.bin
    mdel -i "$1" ::docs/nested/gap.bin
    mcopy -i "$1" content/big.bin ::docs/nested/
    mcopy -i "$1" content/deleted.txt ::docs/
    mdel -i "$1" ::docs/deleted.txt
}

make_ntfs() { # $1: image, $2: size in MiB, $3: fill function
    truncate -s "$2M" "$1"; mkntfs -F -Q -q -L NTFSVOL "$1" 2>/dev/null
    ntfs-3g "$1" mnt; "$3" mnt; fusermount -u mnt
}
make_fat() { # $1: image, $2: size in MiB, $3: 16 or 32, $4: fill function
    truncate -s "$2M" "$1"; mkfs.fat -F "$3" -s 1 -n "FAT$3VOL" "$1" >/dev/null 2>&1; "$4" "$1"
}
make_exfat() { # $1: image, $2: size in MiB, $3: fill function
    truncate -s "$2M" "$1"; mkfs.exfat -L EXFATVOL "$1" >/dev/null
    loop=$(losetup -f --show "$1"); mount.exfat-fuse "$loop" mnt >/dev/null; "$3" mnt
    fusermount -u mnt; losetup -d "$loop"
}

put() { # $1: disk, $2: partition image, $3: start sector
    dd if="$2" of="$1" bs=512 seek="$3" conv=notrunc status=none
}

vhd() { # $1: raw disk, $2: name, $3: fixed or dynamic
    qemu-img convert -f raw -O vpc -o subformat="$3" "$1" "$2.vhd"
    gzip -9 -n -c "$2.vhd" > "$here/$2.vhd.gz"
}

mbr_disk() { # $1: raw disk, $2-$5: NTFS, FAT32, exFAT and FAT16 images: three primaries and an extended partition
             # holding the FAT16 logical one (type 06)
    truncate -s 62M "$1"
    sfdisk -q "$1" <<'SF'
label: dos
start=2048, size=16384, type=7
start=18432, size=69632, type=c
start=88064, size=16384, type=7
start=104448, size=20480, type=5
start=106496, size=16384, type=6
SF
    put "$1" "$2" 2048; put "$1" "$3" 18432; put "$1" "$4" 88064; put "$1" "$5" 106496
}

make_ntfs ntfs.img 8 fill_mounted; make_fat fat32.img 34 32 fill_fat; make_exfat exfat.img 8 fill_mounted; make_fat fat16.img 8 16 fill_fat
mbr_disk mbr.raw ntfs.img fat32.img exfat.img fat16.img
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

# Lost: NTFS, then 1 MiB whose first sector has a boot signature and no file system, then FAT32, whose entry is
# zeroed in the MBR.
truncate -s 45M lost.raw
sfdisk -q lost.raw <<'SF'
label: dos
start=2048, size=16384, type=7
start=20480, size=69632, type=c
SF
put lost.raw ntfs.img 2048; put lost.raw fat32.img 20480
printf '\x55\xAA' | dd of=lost.raw bs=1 seek=$((18432 * 512 + 510)) conv=notrunc status=none
dd if=/dev/zero of=lost.raw bs=1 seek=$((0x1CE)) count=16 conv=notrunc status=none
vhd lost.raw lost fixed

# Formatted: the same four file systems, each filled with folders and sample files of the kinds that carving knows,
# then formatted again.
mkdir samples
convert -size 64x48 gradient:red-blue -strip samples/photo.jpg
python3 - samples <<'PY'
import io, struct, sys, wave, zipfile
out = sys.argv[1] + '/'

def ooxml(name, part, content_type):
    with zipfile.ZipFile(out + name, 'w', zipfile.ZIP_DEFLATED) as z:
        z.writestr('[Content_Types].xml', '<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
                   '<Default Extension="xml" ContentType="application/xml"/><Override PartName="/' + part + '" ContentType="' + content_type + '"/></Types>')
        z.writestr(part, '<?xml version="1.0" encoding="UTF-8"?><root>' + 'recovered ' * 300 + '</root>')
ooxml('report.docx', 'word/document.xml', 'application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml')
ooxml('sheet.xlsx', 'xl/workbook.xml', 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml')

# A compound file of 512-byte sectors: FAT (0), directory (1), SummaryInformation (2-9), WordDocument (10-17); an empty
# DocumentSummaryInformation stream's entry comes before SummaryInformation's.
def entry(name, kind, left, right, child, start, size):
    raw = name.encode('utf-16-le') + b'\0\0'
    return raw.ljust(64, b'\0') + struct.pack('<HBBIII', len(raw), kind, 1, left, right, child) + b'\0' * 36 + struct.pack('<IQ', start, size)
def prop_string(text):
    raw = text.encode('ascii') + b'\0'
    return struct.pack('<II', 0x1E, len(raw)) + raw.ljust((len(raw) + 3) // 4 * 4, b'\0')
values = [(4, prop_string('Tester')), (1, struct.pack('<IHH', 2, 1252, 0)), (0x12, prop_string('Microsoft Office Word'))]
offset, pairs, data = 8 + 8 * len(values), b'', b''
for pid, value in values:
    pairs += struct.pack('<II', pid, offset + len(data)); data += value
section = struct.pack('<II', 8 + len(pairs) + len(data), len(values)) + pairs + data
fmtid = bytes.fromhex('E0859FF2F94F6810AB9108002B27B3D9')
summary = (struct.pack('<HHI', 0xFFFE, 0, 0x00020006) + b'\0' * 16 + struct.pack('<I', 1) + fmtid + struct.pack('<I', 48) + section).ljust(4096, b'\0')
word = (struct.pack('<HH', 0xA5EC, 0xC1) + b'recovered text ' * 200).ljust(4096, b'\0')
NONE, END, FREE = 0xFFFFFFFF, 0xFFFFFFFE, 0xFFFFFFFF
header = bytes.fromhex('D0CF11E0A1B11AE1') + b'\0' * 16 + struct.pack('<HHHHH', 0x3E, 3, 0xFFFE, 9, 6) + b'\0' * 6
header += struct.pack('<IIIIIIIII', 0, 1, 1, 0, 4096, END, 0, END, 0) + struct.pack('<I', 0) + struct.pack('<I', FREE) * 108
fat = [0xFFFFFFFD, END] + list(range(3, 10)) + [END] + list(range(11, 18)) + [END]
fat = struct.pack('<128I', *(fat + [FREE] * (128 - len(fat))))
directory = entry('Root Entry', 5, NONE, NONE, 2, END, 0) + entry('\x05DocumentSummaryInformation', 2, NONE, NONE, NONE, END, 0)
directory += entry('\x05SummaryInformation', 2, 3, 1, NONE, 2, 4096) + entry('WordDocument', 2, NONE, NONE, NONE, 10, 4096)
open(out + 'letter.doc', 'wb').write(header + fat + directory + summary + word)

# MPEG-1 Layer III frames, 128 kbit/s at 44.1 kHz: 417 bytes each.
open(out + 'song.mp3', 'wb').write((bytes.fromhex('FFFB9000') + b'\x55' * 413) * 24)

buffer = io.BytesIO()
with wave.open(buffer, 'wb') as w:
    w.setnchannels(1); w.setsampwidth(1); w.setframerate(8000); w.writeframes(bytes((i * 7) % 256 for i in range(8000)))
open(out + 'tone.wav', 'wb').write(buffer.getvalue())

pixels = b''.join(bytes((x * 16, y * 16, 128)) * 1 for y in range(16) for x in range(16))
open(out + 'picture.bmp', 'wb').write(b'BM' + struct.pack('<IHHI', 54 + len(pixels), 0, 0, 54) +
    struct.pack('<IiiHHIIiiII', 40, 16, 16, 1, 24, 0, len(pixels), 2835, 2835, 0, 0) + pixels)

objects = [b'<< /Type /Catalog /Pages 2 0 R >>', b'<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
           b'<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>']
pdf = b'%PDF-1.4\n'
offsets = []
for number, body in enumerate(objects, 1):
    offsets.append(len(pdf)); pdf += b'%d 0 obj\n' % number + body + b'\nendobj\n'
xref = len(pdf)
pdf += b'xref\n0 4\n0000000000 65535 f \n' + b''.join(b'%010d 00000 n \n' % o for o in offsets)
pdf += b'trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF' % xref
open(out + 'paper.pdf', 'wb').write(pdf)
PY

# The samples lie in the root directory, which the new format overwrites: only carving finds them again.
fill_samples_mounted() { # $1: mount point
    mkdir -p "$1/keep/inner"; cp -p content/small.txt content/first.bin "$1/keep/"; cp content/big.bin "$1/keep/inner/"
    cp samples/* "$1/"; sync
}
fill_samples_fat() { # $1: image
    mmd -i "$1" ::keep ::keep/inner
    mcopy -m -i "$1" content/small.txt content/first.bin ::keep/; mcopy -i "$1" content/big.bin ::keep/inner/
    mcopy -i "$1" samples/* ::
}
make_ntfs fntfs.img 8 fill_samples_mounted; cp fntfs.img cross.img; mkntfs -F -Q -q fntfs.img 2>/dev/null
mkfs.fat -F 32 -s 8 cross.img >/dev/null 2>&1                                    # NTFS formatted again as FAT32
make_fat ffat32.img 34 32 fill_samples_fat; mkfs.fat -F 32 -s 1 ffat32.img >/dev/null 2>&1
make_fat ffat16.img 8 16 fill_samples_fat; mkfs.fat -F 16 -s 1 ffat16.img >/dev/null 2>&1
make_exfat fexfat.img 8 fill_samples_mounted; mkfs.exfat fexfat.img >/dev/null
mbr_disk formatted.raw fntfs.img ffat32.img fexfat.img ffat16.img
vhd formatted.raw formatted fixed

truncate -s 10M cross.raw
sfdisk -q cross.raw <<'SF'
label: dos
start=2048, size=16384, type=c
SF
put cross.raw cross.img 2048
vhd cross.raw cross fixed

# Pending: NTFS records that a scan holds back until their folder is read: a folder made after the folders moved into
# it, one of which was deleted and made again; and a folder whose record the next mount gives to a file, which leaves
# the folder's file an orphan.
fill_pending() { # $1: mount point
    mkdir "$1/gone" "$1/kept" "$1/same" "$1/moved"; echo orphan > "$1/gone/orphan.txt"; mv "$1/kept" "$1/same" "$1/moved/"
    rm -r "$1/gone" "$1/moved/same"; mkdir "$1/moved/same"
}
make_ntfs pending.img 8 fill_pending; ntfs-3g pending.img mnt; echo reused > mnt/reused.txt; fusermount -u mnt
truncate -s 10M pending.raw
sfdisk -q pending.raw <<'SF'
label: dos
start=2048, size=16384, type=7
SF
put pending.raw pending.img 2048
vhd pending.raw pending fixed

# Baddate: a FAT32 (0C) and a FAT16 (0E) partition, each with an entry BAD.TXT whose created date is impossible (month 15),
# and LAST.TXT after it.
fill_bad_date() { # $1: image
    mmd -i "$1" ::docs; mcopy -i "$1" content/small.txt ::docs/good.txt; mcopy -i "$1" content/deleted.txt ::docs/bad.txt
    mcopy -i "$1" content/deleted.txt ::docs/last.txt
}
make_fat bad32.img 34 32 fill_bad_date; make_fat bad16.img 8 16 fill_bad_date
python3 - bad32.img bad16.img <<'PY'
import struct, sys
for path in sys.argv[1:]:
    data = bytearray(open(path, 'rb').read())
    at = data.index(b'BAD     TXT')
    data[at + 0x10:at + 0x12] = struct.pack('<H', (46 << 9) | (15 << 5) | 1)
    open(path, 'wb').write(data)
PY
truncate -s 44M baddate.raw
sfdisk -q baddate.raw <<'SF'
label: dos
start=2048, size=69632, type=c
start=71680, size=16384, type=e
SF
put baddate.raw bad32.img 2048; put baddate.raw bad16.img 71680
vhd baddate.raw baddate fixed

# The files the images hold, to compare exports with.
cp content/small.txt content/big.bin content/first.bin "content/A long file name.txt" samples/* "$here/"
