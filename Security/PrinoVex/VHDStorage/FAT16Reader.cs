/*
 * Reads a FAT16 partition by overriding the layout hooks of FAT32Reader. The BPB gives the
 * reserved sectors, the FAT count and size, and the root entry count, and these place the FAT, the
 * fixed root directory and cluster 2. Each FAT lookup reads a 16-bit entry from a table that is
 * read once and then cached.
 */
using System;
using System.Runtime.CompilerServices;
using TORTEZA.FileSystemItems;
using PrinoVex.IO;

namespace PrinoVex.VHDStorage
{
    #region FAT16Reader

    /// <summary>
    /// Reads FAT16 as FAT32Reader reads FAT32, where the formats differ: the root directory is a fixed region after the
    /// FATs and the clusters follow it, FAT entries are 16 bits and a chain ends at 0xFFF8 and above, and the BPB has no
    /// FAT32 fields.
    /// </summary>
    public class FAT16Reader : FAT32Reader
    {
        #region Constants

        /// <summary>
        /// Entries from this value up mark the last cluster of a chain.
        /// </summary>
        public const uint EndOfClusterChainFAT16 = 0xFFF8;

        public const int DirectoryEntrySize = 32;

        /// <summary>
        /// Offset of the volume serial number in the FAT16 boot sector.
        /// </summary>
        public const int SerialNumberOffset = 0x27;

        #endregion

        #region Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FAT16Reader(VHDReader storageReaderInstance, PartitionInfo currentPartitionInfo, SysReader sysStorageReaderInstance)
            : base(storageReaderInstance, currentPartitionInfo, sysStorageReaderInstance)
        {
        }

        #endregion

        #region Properties

        protected override string PartitionFolderName
        {
            get { return "Partition(FAT16)"; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// As FAT32Reader's, with the serial number where the FAT16 BPB keeps it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public new bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool boolReturn = base.GetPartitionInformation(ref currentPartitionInfo);
            // Only on success is the reader id replaced by the serial as eight hex digits, e.g.
            // 0x1A2B3C4D gives "1A2B3C4D".
            if (boolReturn)
                currentPartitionInfo.PartitionID.ReaderId = BitConverter.ToUInt32(currentPartitionInfo.BootSector, SerialNumberOffset).ToString("X8");
            return boolReturn;
        }

        /// <summary>
        /// The root directory fills its whole region; cluster 0 is passed on, whose FAT entry always ends a chain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ReadRootDirectory()
        {
            long rootDirectoryDiskOffset;
            bool boolReturn = GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            if (boolReturn)
            {
                byte[] buffer = null;
                // The whole root region is read as one buffer of MaximumRootEntries * 32 bytes,
                // e.g. 512 entries give 16384 bytes.
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, RootDirectorySize());
                if (boolReturn)
                    boolReturn = ReadAllEntries(ref buffer, RootFolderNodeNumberInFAT32, 0, false, false, false);
            }
            return boolReturn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override byte[] GetFileAllocationTable()
        {
            // The first call reads the table and keeps it in _fileAllocationTable, and later
            // lookups reuse that copy.
            if (_fileAllocationTable == null)
            {
                long fatTableOffset = _currentPartitionInfo.Offset + (_bootSector.Value.CountOfReservedLogicalSectors * _currentPartitionInfo.BytesPerSectors);
                _storageReaderInstance.GetDataBufferFromDiskOffset(fatTableOffset, out _fileAllocationTable, _bootSector.Value.SectorsPerFAT * _bootSector.Value.BytesPerLogicalSector);
            }
            return _fileAllocationTable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool GetRootDirectoryDiskOffset(out long rootDirectoryOffset)
        {
            // With reserved 4, 2 FATs of 200 sectors and 512-byte sectors, the root starts at
            // partition offset + (4 + 400) * 512 = offset + 206848.
            rootDirectoryOffset = _currentPartitionInfo.Offset + (_bootSector.Value.CountOfReservedLogicalSectors + (long)_bootSector.Value.NumberOfCopiesOfFileAllocationTables * _bootSector.Value.SectorsPerFAT) * _bootSector.Value.BytesPerLogicalSector;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool GetDiskOffsetFrom(uint startClusterNumber, out long diskOffset)
        {
            GetRootDirectoryDiskOffset(out diskOffset);
            // Clusters are numbered from 2 and start right after the root region, so with a
            // 16384-byte root and 2048-byte clusters, cluster 5 lies at root + 16384 + 3 * 2048.
            diskOffset += RootDirectorySize() + ((long)startClusterNumber - 2) * _currentPartitionInfo.BytesPerCluster;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ReadNextClusterFromFAT(uint startClusterNumber, out uint nextClusterNumber)
        {
            bool boolReturn = false;
            // If the lookup fails, uint.MaxValue stays here, and IsClusterChainEnd treats that as
            // the end of a chain.
            nextClusterNumber = uint.MaxValue;
            byte[] buffer = GetFileAllocationTable();
            // Each entry takes two bytes, so cluster 5's entry is bytes 10 and 11, and the table
            // must hold at least 12 bytes.
            long startIndex = (long)startClusterNumber * 2;
            if (buffer != null && buffer.Length >= startIndex + 2)
            {
                nextClusterNumber = BitConverter.ToUInt16(buffer, (int)startIndex);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Free (0) and reserved (1) entries end a chain too, as in FAT32Reader.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool IsClusterChainEnd(uint nextClusterNumber)
        {
            // For example, 0 and 1 end a chain, 0x0003 goes on to cluster 3, and 0xFFFF ends it.
            return nextClusterNumber < 2 || nextClusterNumber >= EndOfClusterChainFAT16;
        }

        private int RootDirectorySize()
        {
            return _bootSector.Value.MaximumRootEntries * DirectoryEntrySize;
        }

        #endregion
    }

    #endregion
}
