/*
 * Identifies the kind of file that raw bytes begin, and finds where such a file ends.
 * IsRawDataFound tries a table of fixed headers first. It then tries RIFF containers, BMP and MPEG
 * audio, which need more than a fixed prefix. CheckTrailerSignature takes the kind that was found
 * and searches the same or a later buffer for that kind's end marker. It reports the offset just
 * past that marker, so a carver can cut the file there.
 */
using System;

namespace PrinoVex.FileSignatures
{
    /// <summary>
    /// Recognises raw files by the signature at their start and, for the kinds that have one, at their end.
    /// </summary>
    public static class FileTypeSignatures
    {
        /// <summary>
        /// Headers and HeaderTypes are parallel arrays: the header at each index identifies the
        /// file type at the same index in HeaderTypes. Both arrays must be kept the same length and
        /// in the same order.
        /// </summary>
        static readonly byte[][] Headers =
        {
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 },
            new byte[] { 0x50, 0x4B, 0x03, 0x04 },
            new byte[] { 0xFF, 0xD8, 0xFF },
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A },
            new byte[] { 0x47, 0x49, 0x46, 0x38 },
            new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D },
            new byte[] { 0x49, 0x44, 0x33 }
        };

        static readonly FileTypeIDEnum.FileType[] HeaderTypes =
        {
            FileTypeIDEnum.FileType.OLE, FileTypeIDEnum.FileType.OOXML, FileTypeIDEnum.FileType.JPG, FileTypeIDEnum.FileType.PNG,
            FileTypeIDEnum.FileType.GIF, FileTypeIDEnum.FileType.PDF, FileTypeIDEnum.FileType.Music
        };

        /// <summary>
        /// A RIFF file is told apart by the four bytes at offset 8, which are compared with AVI and
        /// WAVE.
        /// </summary>
        static readonly byte[] RIFF = { 0x52, 0x49, 0x46, 0x46 };
        static readonly byte[] AVI = { 0x41, 0x56, 0x49, 0x20 };
        static readonly byte[] WAVE = { 0x57, 0x41, 0x56, 0x45 };
        static readonly byte[] ZipEndOfCentralDirectory = { 0x50, 0x4B, 0x05, 0x06 };

        /// <summary>
        /// Whether the buffer starts with a known header, and which kind of file it begins.
        /// </summary>
        public static bool IsRawDataFound(ref byte[] dataBuffer, out int fileTypeID)
        {
            // -1 stands for no match throughout, and is also the result for a null buffer.
            fileTypeID = -1;
            if (dataBuffer == null)
                return false;

            // Every header is tried, with no early exit; if two headers matched, the later one in
            // the table would win.
            for (int index = 0; index < Headers.Length; index++)
                if (StartsWith(dataBuffer, 0, Headers[index]))
                    fileTypeID = (int)HeaderTypes[index];

            // The fallbacks form one else-if chain. A RIFF buffer whose form is neither AVI nor
            // WAVE is therefore not tested as BMP or MP3, and it stays unmatched.
            if (fileTypeID == -1 && StartsWith(dataBuffer, 0, RIFF))
            {
                if (StartsWith(dataBuffer, 8, AVI))
                    fileTypeID = (int)FileTypeIDEnum.FileType.AVI;
                else if (StartsWith(dataBuffer, 8, WAVE))
                    fileTypeID = (int)FileTypeIDEnum.FileType.WAV;
            }
            else if (fileTypeID == -1 && IsBMPHeader(dataBuffer))
                fileTypeID = (int)FileTypeIDEnum.FileType.BMP;
            else if (fileTypeID == -1 && IsMP3SignatureFound(ref dataBuffer, 0))
            {
                // FrameSize is called only after the frame header passed IsMP3SignatureFound, so
                // its table indices avoid the free and reserved values.
                int frameSize = FrameSize(dataBuffer, 0);
                // A frame sync alone is weak evidence, so a second frame header must start exactly
                // one frame later. When that frame would lie past the buffer's end, the first
                // frame is accepted alone.
                if (frameSize + 4 > dataBuffer.Length || IsMP3SignatureFound(ref dataBuffer, frameSize))
                    fileTypeID = (int)FileTypeIDEnum.FileType.Music;
            }
            return fileTypeID != -1;
        }

        /// <summary>
        /// Whether an MPEG audio frame header stands at offset: the 11-bit frame sync, a version and layer that exist, and a
        /// bitrate and sampling rate that are neither free nor reserved.
        /// </summary>
        public static bool IsMP3SignatureFound(ref byte[] dataBuffer, int offset)
        {
            // The whole four-byte frame header must lie in the buffer, so offset + 3 must be a
            // valid index.
            if (dataBuffer == null || offset < 0 || offset + 3 >= dataBuffer.Length)
                return false;
            byte second = dataBuffer[offset + 1];
            byte third = dataBuffer[offset + 2];
            // The first byte plus the top three bits of the second form the frame sync. The other
            // masks reject the reserved version, the reserved layer, bitrate indices 0 and 15, and
            // sampling-rate index 3.
            return dataBuffer[offset] == 0xFF && (second & 0xE0) == 0xE0 && (second & 0x18) != 0x08 && (second & 0x06) != 0 &&
                   (third & 0xF0) != 0 && (third & 0xF0) != 0xF0 && (third & 0x0C) != 0x0C;
        }

        /// <summary>
        /// Looks for the trailer of a kind of file in the buffer; trailerOffset is the offset just past it.
        /// </summary>
        public static bool CheckTrailerSignature(int fileTypeID, ref byte[] dataBuffer, out int trailerOffset)
        {
            // -1 is returned for a type without a known trailer and for a trailer not found.
            trailerOffset = -1;
            byte[] trailer;
            int extra = 0;
            switch ((FileTypeIDEnum.FileType)fileTypeID)
            {
                case FileTypeIDEnum.FileType.JPG:
                    trailer = new byte[] { 0xFF, 0xD9 };
                    break;
                case FileTypeIDEnum.FileType.PNG:
                    trailer = new byte[] { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
                    break;
                case FileTypeIDEnum.FileType.GIF:
                    trailer = new byte[] { 0x00, 0x3B };
                    break;
                case FileTypeIDEnum.FileType.PDF:
                    trailer = new byte[] { 0x25, 0x25, 0x45, 0x4F, 0x46 };
                    break;
                case FileTypeIDEnum.FileType.OOXML:
                    // The end of central directory record: 22 bytes and its comment.
                    trailer = ZipEndOfCentralDirectory;
                    // The four signature bytes plus 18 more make up the fixed 22 bytes of the
                    // record; its comment length is added below when it can be read.
                    extra = 18;
                    break;
                default:
                    return false;
            }

            // The first occurrence in the buffer is used, so the end of an earlier embedded file
            // with the same marker would be taken.
            int found = IndexOf(dataBuffer, trailer);
            if (found == -1)
                return false;
            // For example, a ZIP end record found at 100 gives 100 + 4 + 18 = 122. A comment
            // length of 10, read from bytes 120 and 121, then moves the offset to 132.
            trailerOffset = found + trailer.Length + extra;
            // The comment length is added only when the full 22-byte record is inside the buffer;
            // otherwise the offset stops after the fixed part.
            if (extra > 0 && found + 22 <= dataBuffer.Length)
                trailerOffset += BitConverter.ToUInt16(dataBuffer, found + 20);
            return true;
        }

        static int FrameSize(byte[] dataBuffer, int offset)
        {
            // versionKey is bit 3 of the second byte and layerKey is bits 1 and 2; together they
            // choose the table column for the bitrate.
            byte versionKey = (byte)((dataBuffer[offset + 1] & 0x08) >> 3);
            byte layerKey = (byte)((dataBuffer[offset + 1] & 0x06) >> 1);
            // The bitrate row is the top four bits of the third byte; the column is the one
            // MP3Encoding gives for this version and layer.
            int bitrate = MP3Encoding.BitrateEncoding[dataBuffer[offset + 2] >> 4, MP3Encoding.ObtainColumnIndexForBitrates(versionKey, layerKey)];
            int samplingRate = MP3Encoding.FrequencyEncoding[(dataBuffer[offset + 2] & 0x0C) >> 2, versionKey];
            // The padding bit adds one byte. For example, if the tables give 128 and 44100 with no
            // padding, the size is 144 * 128 * 1000 / 44100 = 417 in integer division.
            return 144 * bitrate * 1000 / samplingRate + ((dataBuffer[offset + 2] & 0x02) >> 1);
        }

        /// <summary>
        /// "BM", the reserved words zero, and a known DIB header size.
        /// </summary>
        static bool IsBMPHeader(byte[] dataBuffer)
        {
            // 18 bytes are needed so that the DIB header size at offset 14 can be read. The four
            // bytes at offset 6 must all be zero.
            if (dataBuffer.Length < 18 || dataBuffer[0] != 0x42 || dataBuffer[1] != 0x4D || BitConverter.ToInt32(dataBuffer, 6) != 0)
                return false;
            // Only these DIB header sizes are accepted, which keeps arbitrary data starting with
            // the two BMP letters from matching.
            int dibHeaderSize = BitConverter.ToInt32(dataBuffer, 14);
            return dibHeaderSize == 12 || dibHeaderSize == 40 || dibHeaderSize == 52 || dibHeaderSize == 56 || dibHeaderSize == 108 || dibHeaderSize == 124;
        }

        static bool StartsWith(byte[] dataBuffer, int offset, byte[] signature)
        {
            // A signature that would run past the end of the buffer never matches, so short
            // buffers are refused without an index error.
            if (dataBuffer.Length < offset + signature.Length)
                return false;
            for (int index = 0; index < signature.Length; index++)
                if (dataBuffer[offset + index] != signature[index])
                    return false;
            return true;
        }

        static int IndexOf(byte[] dataBuffer, byte[] signature)
        {
            // Scans left to right and returns the first offset at which the whole signature fits
            // and matches.
            for (int index = 0; index + signature.Length <= dataBuffer.Length; index++)
                if (StartsWith(dataBuffer, index, signature))
                    return index;
            return -1;
        }
    }
}
