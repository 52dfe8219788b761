/*
 * Gathers the fixed values shared across the storage code. These include on-disk sizes, offsets
 * and signatures for a virtual hard disk image, NTFS record sizes, folder names and paths used to
 * place recovered items, file-system and media labels, and Office Open XML part names. Many path
 * constants are built from one another at compile time, so renaming a piece such as RootFolderName
 * also changes every recycle-bin substring built from it. The non-constant static fields,
 * including the configuration-backed buffer size, are initialized when the class is first used.
 */
using PrinoVex.VHDStorage.Core.NTFSStructure;
using System;
using System.Configuration;

namespace PrinoVex.VHDStorage
{
    public class Common
    {
        #region Common Constants

        public const int MetaDataHeaderSize = 32;
        public const int BootSectorSize = 512;
        public const int DiskSectorSize = 512;
        public const string DefaultAllocationSize = "DefaultAllocationSize";

        #region Virtual Hard Disk Signatures

        public const UInt64 FileIdentifierSignature = 7308332184142899318;
        public const UInt32 RegionTableHeaderSignature = 1768383858;
        public const UInt64 MetaDataRegionHeaderSignature = 7022344802737087853;//=> metadata in ASCII

        #endregion

        public const char PathSeperatorCharacter = '\\';
        public const char NullTerminatedCharacter = '\0';
        public const string PathSeperator = "\\";

        #region Default Folder Names and Locations

        public const string TempStorageFolderName = "Temp";
        public const string RootFolderPath = "\\Root-Folder";
        public const string RootFolderName = "Partition";
        public const string OrphanFolderPath = "\\Root-Folder\\Orphan-Folder";
        public const string OrphanFolderName = "Orphan-Folder";
        public const string LostPartitionFolderPath = PathSeperator;
        public const string LostPartitionFolderName = "Lost-Partition";
        /// <summary>
        /// Evaluates at compile time to \Lost-Partition\DIR. C# allows the later-declared
        /// GenericParentFolderName here because constants are resolved regardless of declaration
        /// order.
        /// </summary>
        public const string GenericParentFolderPath = LostPartitionFolderPath + LostPartitionFolderName + PathSeperator + GenericParentFolderName;
        public const string GenericParentFolderName = "DIR";
        /// <summary>
        /// Evaluates to \Raw Files, using the name declared on the next line.
        /// </summary>
        public const string RawFilesParentFolderPath = PathSeperator + RawFilesParentFolderName;
        public const string RawFilesParentFolderName = "Raw Files";
        public const long RawFilesParentFolderID = -2;

        #endregion

        #region NTFS constants

        public const Int16 MFTRecordSize = 1024;
        public const UInt32 MFTFILEIdentifier = 1162627398;//FILE
        public const string MFTFileName = "$MFT";

        /// <summary>
        /// 32 MB (32 × 1024 × 1024 bytes), the same value as BlockSize, while BufferSize below is
        /// 512 KB.
        /// </summary>
        public const int DefaultBufferSize = 33554432;
        public const int BufferSize = 524288;

        public const int PartitionEntrySizeInBootRecord = 16;

        #endregion
        #region Virtual Disk Metadata items GUIDs

        /// <summary>
        /// Each identifier is kept as four unsigned 64-bit parts. C# has no constant arrays, so
        /// these are static arrays and their elements remain writable.
        /// </summary>
        public static UInt64[] BlockAllocationTableRegion = new UInt64[] { 767719270, 63011, 16896, 597568744319968413 };
        public static UInt64[] MetaDataRegion = new UInt64[] { 2340200966, 18320, 19354, 7964632456753577656 };
        public static UInt64[] FileParametersMetaData = new UInt64[] { 3399575351, 64054, 19779, 7775258782643500723 };
        public static UInt64[] VirtualDiskSizeMetaData = new UInt64[] { 799359524, 52507, 18550, 13327342999388885426 };
        public static UInt64[] Page83DataMetaData = new UInt64[] { 3200914091, 45798, 17699, 5100046065256886163 };
        public static UInt64[] LogicalSectorSizeMetaData = new UInt64[] { 2168569629, 43375, 18185, 6893879254953641914 };
        public static UInt64[] PhysicalSectorSizeMetaData = new UInt64[] { 3450030279, 17501, 17521, 6252493072599992732 };
        public static UInt64[] ParentLocatorMetaData = new UInt64[] { 2832424749, 45835, 17741, 912880836952717227 };

        #endregion

        #region Raw Creator Name Constants

        public const int CreatorLength = 256;
        #endregion

        #region File System Sizes

        public const int HeaderTotalSize = 1048576;         //1 MB
        public const int HeaderFileIdentifier = 65536;      //64 KB
        public const int HeaderSize = 65536;                //64 KB
        public const int HeaderRegionTableSize = 65536;     //64 KB
        /// <summary>
        /// 704 KB, the remainder of the 1 MB header. The five 64 KB structures (file identifier,
        /// two headers, two region tables) take 320 KB, and 320 + 704 = 1024 KB.
        /// </summary>
        public const int HeaderReservedSize = 720896;

        public const int StartOffsetOfFileIdentifier = 0x00000;          //Offset:   0 KB
        public const int StartOffsetOfHeader1 = 0x10000;                 //Offset:   64 KB
        public const int StartOffsetOfHeader2 = 0x20000;                 //Offset:  128 KB
        public const int StartOffsetOfRegionTable1 = 0x30000;            //Offset:  192 KB
        public const int StartOffsetOfRegionTable2 = 0x40000;            //Offset:  256 KB
        public const int StartOffsetOfRegionTable1Entries = 0x30010;     //Offset:  192 KB + 16 => 0x30010
        public const int StartOffsetOfRegionTable2Entries = 0x40010;     //Offset:  256 KB + 16 => 0x40010
        public const int BlockSize = 33554432;
        #endregion

        #endregion
        #region Media Device Constans
        public const string DiskTypeInWMI = "MediaType";
        public const string DeviceIDWMI = "DeviceID";
        public const string SSD_Label = "Solid State Drive";
        /// <summary>
        /// Evaluates to Partition\$RECYCLE.BIN\. The variants below insert a file-system tag after
        /// the root name, for example Partition(NTFS)\$RECYCLE.BIN\.
        /// </summary>
        public const string DeletedFolderPathSubString = RootFolderName + PathSeperator + "$RECYCLE.BIN"+PathSeperator ;
        public const string DeletedFolderPathSubString_FAT16 = RootFolderName + "(FAT16)" + PathSeperator + "$RECYCLE.BIN" + PathSeperator;
        public const string DeletedFolderPathSubString_FAT32 = RootFolderName + "(FAT32)" + PathSeperator + "$RECYCLE.BIN" + PathSeperator;
        public const string DeletedFolderPathSubString_EXFAT = RootFolderName + "(exFAT)" + PathSeperator + "$RECYCLE.BIN" + PathSeperator;
        public const string DeletedFolderPathSubString_NTFS = RootFolderName + "(NTFS)" + PathSeperator + "$RECYCLE.BIN" + PathSeperator;

        /// <summary>
        /// There are two spellings: one with a dot, one without for the FAT folder name.
        /// </summary>
        public const string RecycleBinName             ="$RECYCLE.BIN";
        public const string RecycledBinFATFolderName   = "$RECYCLEBIN";

        
		public const string NTFS_Label = "NTFS";
        public const string FAT32_Label = "FAT32";
        public const string FAT_Label = "FAT16";
        public const string exFAT_Label = "exFAT";

        public const string RemovableMediumTypeLabel = "Removable Media";
        
        public const string RootDirectoryName_GR = "Existing Partition";
        public const string OrphanDirectoryName_GR = "Other Lost Files";

        /// <summary>
        /// A static field rather than a constant, so its value can be reassigned at run time.
        /// </summary>
        public static string DefaultPartitionLabel = "Device";
		#endregion

        #region OOXML Constants
        private static int Count = 0;
        public static string OOXMLContentTypeName = "[Content_Types].xml";
        public static string OOXMLOverrideAttributeName = "Override";
        public static string OOXMLPartNameAttribute = "PartName";
        public static string XLSXIdentifierInOOXML = "xl";
        public static string DOCXIdentifierInOOXML = "word";
        public static string PPTXIdentifierInOOXML = "ppt";
        #endregion

        #region Configuration File Values
        /// <summary>
        /// Read during static initialization. A missing key yields null, and int.Parse throws on
        /// that or on a non-numeric value. The error then surfaces as a TypeInitializationException
        /// on first use of Common's static fields, not only this one.
        /// </summary>
        public static int ExportBufferSize = int.Parse(ConfigurationManager.AppSettings["ExportBufferSize"]);
        #endregion
    }
}
