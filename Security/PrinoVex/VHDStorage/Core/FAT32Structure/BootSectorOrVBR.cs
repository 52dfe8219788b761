/*
 * Holds the fields of a FAT32 boot sector as plain values, in their on-disk order, with widths
 * matching their field sizes. The two byte[] fields are null until assigned, and a copy of the
 * struct shares the same arrays.
 */
using System;

namespace PrinoVex.VHDStorage.Core.FAT32Structure
{
    /// <summary>
    /// FAT32 boot sector (volume boot record), fields in on-disk order.
    /// </summary>
    public struct BootSectorOrVBR
    {
        public UInt32 JumpInstruction;
        public UInt64 OEMName;
        public UInt16 BytesPerLogicalSector;
        public byte LogicalSectorsPerCluster;
        public UInt16 CountOfReservedLogicalSectors;
        public byte NumberOfCopiesOfFileAllocationTables;
        public UInt16 MaximumRootEntries;
        public UInt16 Unused;
        public byte MediaDescriptor;
        public UInt16 SectorsPerFAT;
        public UInt16 SectorsPerTrack;
        public UInt16 NumberOfHeads;
        public UInt32 NumberOfHiddenSectorsInPartition;
        public UInt32 NumberOfSectorsInPartition;
        public UInt32 NumberOfSectorsPerFAT;
        public UInt16 Flags;
        public UInt16 VersionOfFAT32Drive;
        public UInt32 StartClusterNumberOfRootDirectory;
        public UInt16 FileInformationSectorNumber;
        public UInt16 BackupBootSectorNumber;
        public byte[] Reserved;
        public byte LogicalDriveNumberOfPartition;
        public byte Unused1;
        public byte ExtendedSignature;
        public UInt32 SerialNumberOfPartition;
        public byte[] VolumeNameOfPartition;
        public UInt64 FATName;
        public UInt16 BootRecordSignature;
    }
}
