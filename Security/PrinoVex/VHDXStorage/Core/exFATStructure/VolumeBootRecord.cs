using System;

namespace PrinoVex.VHDXStorage.Core.exFATStructure
{
    /// <summary>
    /// Values count up from 0 (ActiveFAT=0 to Reserved=4), so they act as bit positions rather than
    /// masks. Test VolumeFlags with (VolumeFlags &gt;&gt; value) &amp; 1, not VolumeFlags &amp;
    /// value.
    /// </summary>
    public enum VolumeFlagsEnum : ushort
    {
        /// <summary>
        /// File system requests access to the first FAT and cluster
        /// </summary>
        ActiveFAT = 0,
        /// <summary>
        /// If file system finds this bit set, it implies an unsafe dismount
        /// </summary>
        VolumeDirty,
        /// <summary>
        /// This bit flag may be set to 1 if the exFAT defects failed.
        /// Successive exFAT drivers may repair the exFAT.
        /// </summary>
        MediaFailure,
        /// <summary>
        /// If bit flag is set by exFAT to 1, it will not modify the value of ActiveFAT
        /// until cluster heap is updated and ClearToZero bit flag is reset to 0.
        /// </summary>
        ClearToZero,
        Reserved
    }

    /// <summary>
    /// See the section 3.1.2 for details.
    /// </summary>
    public struct VolumeBootRecord
    {
        public UInt32 JumpBoot;
        public UInt64 FileSystemName;
        public byte[] MustBeZero; // 53
        public UInt64 PartitionOffset;
        public UInt64 VolumeLength;
        public UInt32 FATOffset;
        public UInt32 FATLength;
        public UInt32 ClusterHeapOffset;
        public UInt32 ClusterCount;
        public UInt32 RootDirectoryFirstCluster;
        public UInt32 VolumeSerialNumber;
        public UInt16 FileSystemRevision;
        public UInt16 VolumeFlags;
        /// <summary>
        /// In exFAT this holds a power-of-two exponent, not a count: 9 means 512 bytes per sector.
        /// </summary>
        public byte BytesPerSector;
        /// <summary>
        /// Also an exponent: with 9 here and 9 above, a cluster is 2^(9+9) = 256 KiB.
        /// </summary>
        public byte SectorsPerCluster;
        public byte NumberOfFATS;
        public byte DriveSelect;
        public byte PercentageInUse;
        public UInt64 Reserved;
        /// <summary>
        /// The array fields are references, so this struct cannot be copied straight from raw
        /// bytes. The reader must size and fill them.
        /// </summary>
        public byte[] BootCode;
        public UInt16 BootSignature;
        public byte[] Excess;
    }

}
