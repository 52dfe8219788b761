/*
 * Holds the fields of a VHD footer as plain values; UniqueId is a byte[] that is null until
 * assigned, and copies of the struct share it.
 */
using System;

namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// The 512-byte footer at the end of every VHD file.
    /// </summary>
    public struct HardDiskFooterStructure
    {
        public UInt64 Cookie;
        public UInt32 Features;
        public UInt32 FileFormatVersion;
        public Int64 DataOffset;
        public UInt32 TimeStamp;
        public UInt32 CreatorApplication;
        public UInt32 CreatorVersion;
        public UInt32 CreatorHostOS;
        public UInt64 OriginalSize;
        public UInt64 CurrentSize;
        public UInt32 DiskGeometry;
        public UInt32 DiskType;
        public UInt32 Checksum;
        public byte[] UniqueId;
        public byte SavedState;
    }
}
