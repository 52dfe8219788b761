/*
 * Reads one exFAT partition from a VHD image through the VHDReader's disk reads.
 * GetPartitionInformation must run first: it sets _bootRecord, and without it StartScan returns
 * false and no cluster offset can be computed. A scan walks the directories from the root down and
 * raises each file and folder through the events. Every item is stored in _allFolders, keyed by
 * the node number of its folder and then by its own. Every directory cluster read is recorded in
 * _allProcessedDiskOffsets, which stops loops in corrupt chains and lets the formatted scan's
 * sweep of the cluster heap skip clusters already read. That sweep also carves raw files by
 * signature and records NTFS records found in any cluster.
 */
#region Namespaces

using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using PrinoVex.IO;
using PrinoVex.FileSignatures;
using PrinoVex.Storage.IO;
using PrinoVex.VHDXStorage.Core.exFATStructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Log = log4net;

#endregion

namespace PrinoVex.VHDStorage
{
    #region exFATReader

    /// <summary>
    /// Reads an exFAT partition: directories are read from the root down, each file entry set (file, stream extension,
    /// file names) giving one file or folder; a formatted scan also reads the entry sets of every other cluster.
    /// </summary>
    public class exFATReader : IFileSystemReader
    {
        #region Constants

        /// <summary>
        /// The root folder is stored under key 0 inside its own dictionary, and it is also its own
        /// parent.
        /// </summary>
        public const long RootFolderNodeNumberInexFAT = 0;

        /// <summary>
        /// The orphan folder is a child of the root and also has its own dictionary under -1.
        /// </summary>
        public const long OrphanFolderNodeNumber = -1;

        public const int DirectoryEntrySize = 32;

        /// <summary>
        /// The value includes InUseFlag; entry types are compared on their low seven bits so that
        /// deleted entries match as well.
        /// </summary>
        public const byte FileEntryType = 0x85;

        public const byte StreamExtensionEntryType = 0xC0;

        public const byte FileNameEntryType = 0xC1;

        public const byte VolumeLabelEntryType = 0x83;

        /// <summary>
        /// Bit 7 of an entry type; a deleted entry has it clear.
        /// </summary>
        public const byte InUseFlag = 0x80;

        /// <summary>
        /// Flag of the stream extension: the data is one contiguous run and the FAT holds no chain for it.
        /// </summary>
        public const byte NoFatChainFlag = 0x02;

        /// <summary>
        /// IsClusterChainEnd treats any FAT value at or above this one as the end of a chain.
        /// </summary>
        public const uint EndOfClusterChain = 0xFFFFFFF7;

        /// <summary>
        /// Each file name entry holds 15 UTF-16 characters after its two-byte header, which is 30
        /// bytes.
        /// </summary>
        public const int FileNameCharactersPerEntry = 15;

        public const ushort DirectoryAttribute = 0x10;

        #endregion

        #region Fields

        VHDReader _storageReaderInstance = null;
        PartitionInfo _currentPartitionInfo = null;
        SysReader _sysStorageReaderInstance = null;

        VolumeBootRecord? _bootRecord = null;
        /// <summary>
        /// The whole FAT, loaded on the first lookup by ReadNextClusterFromFAT and kept for all
        /// later lookups.
        /// </summary>
        byte[] _fileAllocationTable = null;

        /// <summary>
        /// Maps a folder's node number to its items by node number. A folder is stored in its
        /// parent's dictionary and also in its own, so a folder's own dictionary holds the folder
        /// itself.
        /// </summary>
        Dictionary<long, Dictionary<long, object>> _allFolders = null;
        /// <summary>
        /// Disk offsets of clusters already read as directory data during the current scan.
        /// </summary>
        HashSet<long> _allProcessedDiskOffsets = null;
        List<long> m_lstStrayNTFSFiles = null;
        CSVWriter _csvWriter = null;

        /// <summary>
        /// Node numbers for files and folders start at 1, because 0 and -1 are taken by the root
        /// and orphan folders.
        /// </summary>
        long _nodeIterator = 1;
        /// <summary>
        /// Node number of the next folder made for a directory cluster found by the formatted
        /// sweep. Its value modulo 10000 becomes the folder name's suffix, so the first such folder
        /// is suffix 0 with node 10000.
        /// </summary>
        public Int64 GenericDirectoryIterator = 10000;
        /// <summary>
        /// Volatile because StopScan may be called from another thread while the scan loops poll
        /// this flag.
        /// </summary>
        private volatile bool _isStopScan = false;

        private static readonly Log.ILog LoggerInstance = Log.LogManager.GetLogger(typeof(exFATReader));

        #endregion

        #region Properties

        public long PartitionOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo.Offset;
            }
        }

        public string ReaderID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo.PartitionID.ReaderId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _currentPartitionInfo.PartitionID.ReaderId = value;
            }
        }

        public SysReader CurrentSysStorageReaderInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _sysStorageReaderInstance;
            }
        }

        #endregion

        #region Events

        public event DelFileFound eFileFoundEvent;
        public event DelFolderFound eFolderFoundEvent;
        public event UpdatePercent eUpdatePercent;

        #endregion

        #region Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public exFATReader(VHDReader storageReaderInstance, PartitionInfo currentPartitionInfo, SysReader sysStorageReaderInstance)
        {
            _storageReaderInstance = storageReaderInstance;
            _currentPartitionInfo = currentPartitionInfo;
            _sysStorageReaderInstance = sysStorageReaderInstance;
        }

        #endregion

        #region Methods

        #region exFAT Reader Partition Information

        /// <summary>
        /// Reads the volume boot record: sector and cluster sizes from their exponents, the serial number as reader id,
        /// and the label from the root directory's volume label entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool boolReturn = false;
            byte[] buffer = currentPartitionInfo.BootSector;
            _currentPartitionInfo = currentPartitionInfo;
            boolReturn = ReadBootRecord(ref buffer, out _bootRecord);
            if (boolReturn)
            {
                // The volume serial number becomes the reader id as eight hex digits; every
                // FolderID made later carries it.
                currentPartitionInfo.PartitionID.ReaderId = _bootRecord.Value.VolumeSerialNumber.ToString("X8");
                // The boot record stores sizes as powers of two. For example, 9 and 3 give 512
                // bytes per sector, 8 sectors per cluster and 4096 bytes per cluster.
                currentPartitionInfo.BytesPerSectors = 1 << _bootRecord.Value.BytesPerSector;
                currentPartitionInfo.SectorsPerCluster = 1 << _bootRecord.Value.SectorsPerCluster;
                currentPartitionInfo.BytesPerCluster = (long)currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;
                currentPartitionInfo.PartitionLabel = String.Empty;

                // The root directory is read through its FAT chain. Before the first scan the set
                // of processed offsets is null, so this read marks nothing.
                byte[] rootDirectory = ReadClusterChain(_bootRecord.Value.RootDirectoryFirstCluster, 0, false);
                // The search stops at the end of the buffer or at an entry type of 0, which ends
                // the directory.
                for (int index = 0; rootDirectory != null && index + DirectoryEntrySize <= rootDirectory.Length && rootDirectory[index] != 0; index += DirectoryEntrySize)
                {
                    if (rootDirectory[index] == VolumeLabelEntryType)
                    {
                        VolumeLabelDirectoryEntryStructure volumeLabel = new VolumeLabelDirectoryEntryStructure();
                        volumeLabel.EntryType = rootDirectory[index];
                        volumeLabel.CharacterCount = rootDirectory[index + 1];
                        volumeLabel.VolumeLabel = new byte[22];
                        Array.Copy(rootDirectory, index + 2, volumeLabel.VolumeLabel, 0, 22);
                        // The label is UTF-16, so the character count, capped at 11, is doubled to
                        // get bytes. For example, a count of 5 reads 10 bytes.
                        currentPartitionInfo.PartitionLabel = Encoding.Unicode.GetString(volumeLabel.VolumeLabel, 0, Math.Min(11, (int)volumeLabel.CharacterCount) * 2);
                        break;
                    }
                }
            }
            return boolReturn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadBootRecord(ref byte[] buffer, out VolumeBootRecord? bootRecord)
        {
            bool boolReturn = false;
            bootRecord = null;
            // Fields are parsed only when the VHDReader finds both the boot signature and the
            // exFAT signature in the buffer; otherwise bootRecord stays null.
            if (buffer != null && _storageReaderInstance.IsBootSignatureFound(ref buffer) && _storageReaderInstance.IsexFATSignatureFound(buffer))
            {
                VolumeBootRecord tempBootRecord = new VolumeBootRecord();
                // JumpBoot is three bytes, assembled little-endian into a uint.
                tempBootRecord.JumpBoot = (uint)(buffer[0] | buffer[1] << 8 | buffer[2] << 16);
                tempBootRecord.FileSystemName = BitConverter.ToUInt64(buffer, 3);
                tempBootRecord.MustBeZero = new byte[53];
                Array.Copy(buffer, 11, tempBootRecord.MustBeZero, 0, 53);
                tempBootRecord.PartitionOffset = BitConverter.ToUInt64(buffer, 64);
                tempBootRecord.VolumeLength = BitConverter.ToUInt64(buffer, 72);
                tempBootRecord.FATOffset = BitConverter.ToUInt32(buffer, 80);
                tempBootRecord.FATLength = BitConverter.ToUInt32(buffer, 84);
                tempBootRecord.ClusterHeapOffset = BitConverter.ToUInt32(buffer, 88);
                tempBootRecord.ClusterCount = BitConverter.ToUInt32(buffer, 92);
                tempBootRecord.RootDirectoryFirstCluster = BitConverter.ToUInt32(buffer, 96);
                tempBootRecord.VolumeSerialNumber = BitConverter.ToUInt32(buffer, 100);
                tempBootRecord.FileSystemRevision = BitConverter.ToUInt16(buffer, 104);
                tempBootRecord.VolumeFlags = BitConverter.ToUInt16(buffer, 106);
                // BytesPerSector and SectorsPerCluster are kept as the raw exponents; callers
                // shift by them rather than using them as sizes.
                tempBootRecord.BytesPerSector = buffer[108];
                tempBootRecord.SectorsPerCluster = buffer[109];
                tempBootRecord.NumberOfFATS = buffer[110];
                tempBootRecord.DriveSelect = buffer[111];
                tempBootRecord.PercentageInUse = buffer[112];
                tempBootRecord.BootCode = new byte[390];
                Array.Copy(buffer, 120, tempBootRecord.BootCode, 0, 390);
                tempBootRecord.BootSignature = BitConverter.ToUInt16(buffer, 510);
                bootRecord = tempBootRecord;
                boolReturn = true;
            }
            return boolReturn;
        }

        #endregion

        #region IFileSystemReader Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            // The result is StartScan's, but progress is reported as 100 even when the scan failed
            // or was stopped.
            bool boolReturn = StartScan();
            RaisePercentageEvent(100);
            return boolReturn;
        }

        /// <summary>
        /// Reads the directories as a normal scan does (StartScan), then every other cluster of the cluster heap that begins with a
        /// file entry set; what such a cluster holds is shown in a folder of its own, and NTFS records are kept as stray
        /// files.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            bool boolReturn = StartScan();
            if (!boolReturn)
                return boolReturn;

            // Cluster numbers in the heap start at 2, so the loop covers numbers 2 to ClusterCount
            // + 1.
            long clusterCount = _bootRecord.Value.ClusterCount;
            for (uint clusterNumber = 2; clusterNumber < clusterCount + 2 && !_isStopScan; clusterNumber++)
            {
                long diskOffset = GetDiskOffsetFrom(clusterNumber);
                // Clusters already read as directory data by the directory walk are skipped, so
                // the same entries are not reported twice.
                if (_allProcessedDiskOffsets.Contains(diskOffset))
                    continue;
                byte[] clusterBuffer = null;
                if (!_storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out clusterBuffer, (int)_currentPartitionInfo.BytesPerCluster) || clusterBuffer == null)
                    continue;

                int fileTypeID;
                // NTFS records are searched for in every cluster read here, whatever else the
                // cluster turns out to hold.
                ExamineClusterForNTFSFiles(ref clusterBuffer, diskOffset);
                if (IsEntrySetFound(clusterBuffer, 0))
                {
                    // A cluster that starts with an entry set gets a new folder under the root,
                    // marked deleted. For example, the first such folder gets suffix 0 and node
                    // number 10000.
                    SysFolder genericFolder = CreateFolder(Common.GenericParentFolderName + (GenericDirectoryIterator % 10000), GenericDirectoryIterator++, (SysFolder)_allFolders[RootFolderNodeNumberInexFAT][RootFolderNodeNumberInexFAT], true);
                    // The cluster is read as one contiguous cluster, and every item in it is
                    // marked deleted.
                    ReadDirectory(clusterNumber, _currentPartitionInfo.BytesPerCluster, true, genericFolder, true);
                }
                else if (FileTypeSignatures.IsRawDataFound(ref clusterBuffer, out fileTypeID) && RawDataReader.CheckDuplication(diskOffset))
                    CarveRawFile(diskOffset, fileTypeID);
                // For example, with 1000 clusters, cluster 502 reports 50200 / 1002 = 50 percent.
                RaisePercentageEvent((int)((clusterNumber * 100L) / (clusterCount + 2)));
            }
            // The first sweep is marked complete even when the loop ended because of StopScan.
            RawDataReader.m_IsFirstSweepThroughVolumeComplete = true;
            RaisePercentageEvent(100);
            return boolReturn;
        }

        /// <summary>
        /// A raw file carved from its signature goes into Raw Files, in the folder of its extension.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CarveRawFile(long diskOffset, int fileTypeID)
        {
            SysFile rawFile = null;
            // GenerateFileFromRawData may change fileTypeID and add to the processed offsets; when
            // it fails, nothing is added or raised.
            if (!RawDataReader.GenerateFileFromRawData(_storageReaderInstance, _currentPartitionInfo.BytesPerCluster, diskOffset, out rawFile, ref fileTypeID, ref _allProcessedDiskOffsets))
                return;

            SysFolder rootFolder = (SysFolder)_allFolders[RootFolderNodeNumberInexFAT][RootFolderNodeNumberInexFAT];
            // The Raw Files folder is made once, under the root, the first time a file is carved.
            if (!_allFolders.ContainsKey(Common.RawFilesParentFolderID))
                CreateFolder(Common.RawFilesParentFolderName, Common.RawFilesParentFolderID, rootFolder, true);
            long extensionFolderNodeNumber = RawDataReader.InverseID(fileTypeID);
            // The extension folder takes its node number from RawDataReader.InverseID and its name
            // from the carved file's extension in upper case; for example, a.jpg gives JPG.
            if (!RawDataReader.CheckIfFolderForExtensionIsCreated(fileTypeID, ref _allFolders))
                CreateFolder(rawFile.Name.Substring(rawFile.Name.LastIndexOf(".") + 1).ToUpper(), extensionFolderNodeNumber,
                             (SysFolder)_allFolders[Common.RawFilesParentFolderID][Common.RawFilesParentFolderID], true);

            SysFolder extensionFolder = (SysFolder)_allFolders[extensionFolderNodeNumber][extensionFolderNodeNumber];
            // A carved file is always marked deleted, and it gets a new node number in the
            // extension folder.
            rawFile.Deleted = true;
            rawFile.FileID = new FileID();
            rawFile.FileID.FileNodeNumber = _nodeIterator++;
            rawFile.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), extensionFolderNodeNumber.ToString());
            rawFile.FolderPath = extensionFolder.FolderPath + @"\" + rawFile.Name;
            AddItem(extensionFolderNodeNumber, rawFile.FileID.FileNodeNumber, rawFile);
            if (eFileFoundEvent != null)
                eFileFoundEvent(rawFile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysFile GetFile(FileID fileID)
        {
            // Lookup goes through the parent folder's node number and then the file's. A missing
            // entry, a scan not yet run, or an item that is not a SysFile gives null.
            if (_allFolders != null && _allFolders.ContainsKey(fileID.ParentFolderID.FolderNodeNumber) && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
                return _allFolders[fileID.ParentFolderID.FolderNodeNumber][fileID.FileNodeNumber] as SysFile;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            object[] returnValue = null;
            if (_allFolders != null && _allFolders.ContainsKey(p_objFolderID.FolderNodeNumber))
            {
                Dictionary<long, object> items = _allFolders[p_objFolderID.FolderNodeNumber];
                // Each file is raised again through the VHDReader's file-found handler before the
                // items are returned.
                foreach (object item in items.Values)
                {
                    if (item is SysFile)
                        _storageReaderInstance.FileSystemReader_eFileFoundEvent(item as SysFile);
                }
                // The result includes subfolders and the folder itself, since a folder is stored
                // in its own dictionary; an empty or unknown folder gives null.
                if (items.Count > 0)
                    returnValue = items.Values.ToArray();
            }
            return returnValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopScan()
        {
            // The flag is only polled by the scan loops, so the scan ends after its current step
            // and keeps what it found.
            _isStopScan = true;
        }

        #endregion

        #region exFAT Reader Scan

        /// <summary>
        /// Raises the root and orphan folders, then reads the directories from the root down.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StartScan()
        {
            // All per-scan state is reset here, so a second scan on the same reader starts from
            // nothing; only the loaded FAT is kept.
            _isStopScan = false;
            _allFolders = new Dictionary<long, Dictionary<long, object>>();
            _allProcessedDiskOffsets = new HashSet<long>();
            m_lstStrayNTFSFiles = null;
            _nodeIterator = 1;
            // The failed-items report is made only when configuration asks for it; its name
            // combines the report folder, a timestamp and the partition label.
            if (ConfigurationSettings.IsErrorReportsGenerated)
                _csvWriter = new CSVWriter(FAT16Reader.AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + _currentPartitionInfo.PartitionLabel + " - Scan Report(Failed Items).csv");
            if (_bootRecord == null)
                return false;

            SysFolder rootFolder = new SysFolder();
            rootFolder.Name = Common.RootFolderName;
            // For example, the label DATA gives the root path \DATA\Partition(exFAT), and every
            // item path below starts with it.
            rootFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\Partition(exFAT)";
            rootFolder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RootFolderNodeNumberInexFAT.ToString());
            rootFolder.ParentFolderID = RootFolderNodeNumberInexFAT;
            AddItem(RootFolderNodeNumberInexFAT, RootFolderNodeNumberInexFAT, rootFolder);
            if (eFolderFoundEvent != null)
                eFolderFoundEvent(rootFolder);

            SysFolder orphanFolder = new SysFolder();
            orphanFolder.Name = Common.OrphanFolderName;
            orphanFolder.FolderPath = rootFolder.FolderPath + @"\" + orphanFolder.Name;
            orphanFolder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString());
            orphanFolder.ParentFolderID = RootFolderNodeNumberInexFAT;
            // The orphan folder is listed in the root's dictionary and also gets a dictionary of
            // its own.
            AddItem(RootFolderNodeNumberInexFAT, OrphanFolderNodeNumber, orphanFolder);
            AddItem(OrphanFolderNodeNumber, OrphanFolderNodeNumber, orphanFolder);
            if (eFolderFoundEvent != null)
                eFolderFoundEvent(orphanFolder);
            return ReadDirectory(_bootRecord.Value.RootDirectoryFirstCluster, 0, false, rootFolder, false);
        }

        /// <summary>
        /// Reads the entry sets of a directory and, for each folder among them, the folder's own directory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDirectory(uint firstCluster, long length, bool isContiguous, SysFolder parentFolder, bool isDeleted)
        {
            byte[] buffer = ReadClusterChain(firstCluster, length, isContiguous);
            if (buffer == null)
                return false;

            // The walk stops at entry type 0, which marks the end of the directory. Entries that
            // do not start an entry set are stepped over one 32-byte entry at a time.
            for (int index = 0; index + DirectoryEntrySize <= buffer.Length && buffer[index] != 0 && !_isStopScan; index += DirectoryEntrySize)
            {
                if (!IsEntrySetFound(buffer, index))
                    continue;

                object item = ReadEntrySet(buffer, index, parentFolder, isDeleted);
                SysFolder folder = item as SysFolder;
                if (folder != null)
                {
                    StreamExtensionDirectoryEntryStructure stream = ReadStreamExtension(buffer, index + DirectoryEntrySize);
                    // A subfolder is entered only when its first cluster is valid and not already
                    // read, which also stops a directory that refers back to one of its ancestors.
                    if (stream.FirstCluster >= 2 && !_allProcessedDiskOffsets.Contains(GetDiskOffsetFrom(stream.FirstCluster)))
                        ReadDirectory(stream.FirstCluster, (long)stream.DataLength, (stream.GeneralSecondaryFlags & NoFatChainFlag) != 0 || folder.Deleted, folder, folder.Deleted);
                }
                // This skips the secondary entries of the set. For example, a count of 2 adds 64,
                // and the loop's own 32 then lands on the entry after the set.
                index += buffer[index + 1] * DirectoryEntrySize;
            }
            return true;
        }

        /// <summary>
        /// A file entry (in use or not) followed by its stream extension and at least one file name entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsEntrySetFound(byte[] buffer, int index)
        {
            // The count byte is read only when a whole entry fits; otherwise the count is 0 and
            // the test fails.
            int secondaryCount = index + DirectoryEntrySize <= buffer.Length ? buffer[index + 1] : 0;
            // Counts from 2 to 18 allow the stream extension plus 1 to 17 name entries, and 17 *
            // 15 = 255 name characters. The whole set must also fit in the buffer.
            return (buffer[index] & 0x7F) == (FileEntryType & 0x7F) && secondaryCount >= 2 && secondaryCount <= 18 &&
                   index + (secondaryCount + 1) * DirectoryEntrySize <= buffer.Length &&
                   (buffer[index + DirectoryEntrySize] & 0x7F) == (StreamExtensionEntryType & 0x7F) &&
                   (buffer[index + 2 * DirectoryEntrySize] & 0x7F) == (FileNameEntryType & 0x7F);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private StreamExtensionDirectoryEntryStructure ReadStreamExtension(byte[] buffer, int index)
        {
            StreamExtensionDirectoryEntryStructure stream = new StreamExtensionDirectoryEntryStructure();
            stream.EntryType = buffer[index];
            stream.GeneralSecondaryFlags = buffer[index + 1];
            stream.NameLength = buffer[index + 3];
            stream.NameHash = BitConverter.ToUInt16(buffer, index + 4);
            stream.ValidDataLength = BitConverter.ToUInt64(buffer, index + 8);
            stream.FirstCluster = BitConverter.ToUInt32(buffer, index + 20);
            stream.DataLength = BitConverter.ToUInt64(buffer, index + 24);
            return stream;
        }

        /// <summary>
        /// Makes the file or folder that an entry set describes and raises it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object ReadEntrySet(byte[] buffer, int index, SysFolder parentFolder, bool isDeleted)
        {
            StreamExtensionDirectoryEntryStructure stream = ReadStreamExtension(buffer, index + DirectoryEntrySize);
            StringBuilder name = new StringBuilder();
            // Name entries run from the third entry of the set to its last. Each adds 15
            // characters, and the result is then cut to NameLength. For example, a 20-character
            // name has two name entries, giving 30 characters cut to 20.
            for (int nameIndex = index + 2 * DirectoryEntrySize; nameIndex <= index + buffer[index + 1] * DirectoryEntrySize; nameIndex += DirectoryEntrySize)
                name.Append(Encoding.Unicode.GetString(buffer, nameIndex + 2, FileNameCharactersPerEntry * 2));
            string itemName = name.ToString(0, Math.Min(stream.NameLength, name.Length));
            // An item is deleted when its parent was read as deleted or its own in-use bit is
            // clear.
            bool deleted = isDeleted || (buffer[index] & InUseFlag) == 0;
            // The attributes word at offset 4 of the file entry decides between folder and file.
            ushort attributes = BitConverter.ToUInt16(buffer, index + 4);

            if ((attributes & DirectoryAttribute) != 0)
            {
                // A folder is only made and returned here; the caller reads its directory.
                SysFolder folder = CreateFolder(itemName, _nodeIterator++, parentFolder, deleted);
                ReadTimestamps(buffer, index, folder, null);
                folder.Attributes = attributes;
                return folder;
            }

            SysFile file = new SysFile();
            file.Name = itemName;
            file.Deleted = deleted;
            file.Attributes = attributes;
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = _nodeIterator++;
            file.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), parentFolder.FolderID.FolderNodeNumber.ToString());
            file.FolderPath = parentFolder.FolderPath + @"\" + file.Name;
            file.ActualSize = (long)stream.DataLength;
            // Size on disk is rounded up to whole clusters; for example, 5000 bytes with 4096-byte
            // clusters gives 8192.
            file.SizeOnDisk = (file.ActualSize + _currentPartitionInfo.BytesPerCluster - 1) / _currentPartitionInfo.BytesPerCluster * _currentPartitionInfo.BytesPerCluster;
            file.IsDataResident = false;
            file.ReaderStream = stream.FirstCluster;
            // Data runs are built contiguously when the stream says there is no FAT chain, or when
            // the file is deleted.
            file.VMReaderStream = ConvertClusterChainToDataRuns(stream.FirstCluster, file.ActualSize, (stream.GeneralSecondaryFlags & NoFatChainFlag) != 0 || deleted);
            ReadTimestamps(buffer, index, null, file);
            AddItem(parentFolder.FolderID.FolderNodeNumber, file.FileID.FileNodeNumber, file);
            if (eFileFoundEvent != null)
                eFileFoundEvent(file);
            return file;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SysFolder CreateFolder(string name, long folderNodeNumber, SysFolder parentFolder, bool isDeleted)
        {
            SysFolder folder = new SysFolder();
            folder.Name = name;
            folder.Deleted = isDeleted;
            folder.FolderPath = parentFolder.FolderPath + @"\" + name;
            folder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), folderNodeNumber.ToString());
            folder.ParentFolderID = parentFolder.FolderID.FolderNodeNumber;
            folder.PathSequence = new Dictionary<long, string>();
            folder.PathSequence.Add(folderNodeNumber, name);
            // The folder is stored in its parent's dictionary and also under its own node number,
            // so its own dictionary exists before any child is added.
            AddItem(folder.ParentFolderID, folderNodeNumber, folder);
            AddItem(folderNodeNumber, folderNodeNumber, folder);
            if (eFolderFoundEvent != null)
                eFolderFoundEvent(folder);
            return folder;
        }

        /// <summary>
        /// Created, modified and accessed timestamps of a file entry: seconds/2 in bits 0-4, minute 5-10, hour 11-15,
        /// day 16-20, month 21-24, year since 1980 25-31. An impossible date is reported as a failed item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadTimestamps(byte[] buffer, int index, SysFolder folder, SysFile file)
        {
            try
            {
                // The three timestamps are at offsets 8, 12 and 16 of the file entry. They are
                // assigned only when all three convert, so an invalid one leaves all of them
                // unset.
                DateTime created = ToDateTime(BitConverter.ToUInt32(buffer, index + 8));
                DateTime modified = ToDateTime(BitConverter.ToUInt32(buffer, index + 12));
                DateTime accessed = ToDateTime(BitConverter.ToUInt32(buffer, index + 16));
                if (file != null)
                {
                    file.Created = created;
                    file.Modified = modified;
                    file.LastAccess = accessed;
                }
                else
                {
                    folder.Created = created;
                    folder.Modified = modified;
                    folder.LastAccess = accessed;
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.Message);
                // The failed item is written to the CSV report only when one was opened for this
                // scan.
                if (_csvWriter != null)
                    _csvWriter.AddRow(file != null ? (object)file : folder, ex.Message);
            }
        }

        private static DateTime ToDateTime(uint timestamp)
        {
            // Throws on an impossible date such as month 13 or day 0. For example, a year field of
            // 41 gives 2021, and a seconds field of 10 gives 20 seconds.
            return new DateTime((int)(timestamp >> 25) + 1980, (int)(timestamp >> 21) & 0x0F, (int)(timestamp >> 16) & 0x1F,
                                (int)(timestamp >> 11) & 0x1F, (int)(timestamp >> 5) & 0x3F, (int)(timestamp & 0x1F) * 2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddItem(long folderNodeNumber, long itemNodeNumber, object item)
        {
            // A folder's dictionary is created on first use; a repeated node number replaces the
            // earlier item.
            if (!_allFolders.ContainsKey(folderNodeNumber))
                _allFolders.Add(folderNodeNumber, new Dictionary<long, object>());
            _allFolders[folderNodeNumber][itemNodeNumber] = item;
        }

        #endregion

        #region Clusters

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetDiskOffsetFrom(uint clusterNumber)
        {
            // The cluster heap offset is in sectors, so it is shifted by the sector exponent. For
            // example, a partition at 1048576 with a heap offset of 2048 sectors of 512 bytes and
            // 4096-byte clusters puts cluster 5 at 1048576 + 1048576 + 3 * 4096 = 2109440.
            return _currentPartitionInfo.Offset + ((long)_bootRecord.Value.ClusterHeapOffset << _bootRecord.Value.BytesPerSector) +
                   ((long)clusterNumber - 2) * _currentPartitionInfo.BytesPerCluster;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsClusterChainEnd(uint clusterNumber)
        {
            // Numbers 0 and 1 are not clusters, and ClusterCount + 1 is the last valid one. The
            // uint.MaxValue that ReadNextClusterFromFAT returns on failure also ends the chain.
            return clusterNumber < 2 || clusterNumber >= EndOfClusterChain || clusterNumber >= _bootRecord.Value.ClusterCount + 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private uint ReadNextClusterFromFAT(uint clusterNumber)
        {
            // The whole FAT is read at once: its offset and length are in sectors and are shifted
            // into bytes. If the read fails, the field stays null and the read is tried again on
            // the next lookup.
            if (_fileAllocationTable == null)
                _storageReaderInstance.GetDataBufferFromDiskOffset(_currentPartitionInfo.Offset + ((long)_bootRecord.Value.FATOffset << _bootRecord.Value.BytesPerSector),
                                                                   out _fileAllocationTable, (int)((long)_bootRecord.Value.FATLength << _bootRecord.Value.BytesPerSector));
            // Each FAT entry is four bytes, indexed by cluster number; an index outside the table
            // gives uint.MaxValue, which ends the chain.
            long index = (long)clusterNumber * 4;
            return _fileAllocationTable != null && index + 4 <= _fileAllocationTable.Length ? BitConverter.ToUInt32(_fileAllocationTable, (int)index) : uint.MaxValue;
        }

        /// <summary>
        /// Data runs of length bytes from firstCluster: one run where the data is contiguous, else a run for each stretch
        /// of the FAT chain. The last run ends where the data ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<DataRunAttribute> ConvertClusterChainToDataRuns(uint firstCluster, long length, bool isContiguous)
        {
            List<DataRunAttribute> dataRuns = new List<DataRunAttribute>();
            long bytesPerCluster = _currentPartitionInfo.BytesPerCluster;
            long remaining = length;
            uint clusterNumber = firstCluster;
            HashSet<uint> visitedClusters = new HashSet<uint>();
            // visitedClusters stops a chain that loops back on itself; a chain that ends early
            // leaves runs shorter than length.
            while (remaining > 0 && !IsClusterChainEnd(clusterNumber) && visitedClusters.Add(clusterNumber) && !_isStopScan)
            {
                // A contiguous item becomes a single run of its full length. Otherwise each
                // cluster adds at most one cluster's bytes, and the last run ends exactly at the
                // data's end.
                long runLength = isContiguous ? remaining : Math.Min(bytesPerCluster, remaining);
                long diskOffset = GetDiskOffsetFrom(clusterNumber);
                DataRunAttribute lastRun = dataRuns.Count > 0 ? dataRuns[dataRuns.Count - 1] : null;
                // A cluster that starts where the previous run ends extends that run. For example,
                // 10000 bytes in the chain 7, 8, 20 with 4096-byte clusters give runs of 8192 and
                // 1808 bytes. VCNOffset holds a disk byte offset and ClusterLength a byte count
                // here.
                if (lastRun != null && lastRun.VCNOffset + lastRun.ClusterLength == diskOffset)
                    lastRun.ClusterLength += runLength;
                else
                {
                    DataRunAttribute dataRun = new DataRunAttribute();
                    dataRun.VCNOffset = diskOffset;
                    dataRun.ClusterLength = runLength;
                    dataRuns.Add(dataRun);
                }
                remaining -= runLength;
                if (remaining > 0)
                    clusterNumber = ReadNextClusterFromFAT(clusterNumber);
            }
            return dataRuns;
        }

        /// <summary>
        /// The bytes of a directory: length bytes where it is contiguous, else its whole FAT chain. Its clusters are
        /// marked as read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] ReadClusterChain(uint firstCluster, long length, bool isContiguous)
        {
            List<byte> bytes = new List<byte>();
            long bytesPerCluster = _currentPartitionInfo.BytesPerCluster;
            uint clusterNumber = firstCluster;
            // A contiguous read takes whole clusters until at least length bytes are read, so a
            // length of 0 reads nothing. A chained read follows the FAT and ignores length.
            while (!IsClusterChainEnd(clusterNumber) && !_isStopScan && (!isContiguous || bytes.Count < length))
            {
                long diskOffset = GetDiskOffsetFrom(clusterNumber);
                byte[] clusterBuffer = null;
                // A cluster already read ends the chain, as does a failed read; when the set is
                // null, as during GetPartitionInformation, nothing is marked.
                if (_allProcessedDiskOffsets != null && !_allProcessedDiskOffsets.Add(diskOffset) ||
                    !_storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out clusterBuffer, (int)bytesPerCluster) || clusterBuffer == null)
                    break;
                bytes.AddRange(clusterBuffer);
                clusterNumber = isContiguous ? clusterNumber + 1 : ReadNextClusterFromFAT(clusterNumber);
            }
            // Null means not even the first cluster could be read.
            return bytes.Count > 0 ? bytes.ToArray() : null;
        }

        #endregion

        #region NTFS On exFAT

        /// <summary>
        ///  Method is used to fetch the Stray File Offsets
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ObtainStrayFileOffset(out List<long> p_lstStrayFilesOffset)
        {
            // The list is null until a record is found in this scan; true is returned only when at
            // least one offset is held.
            p_lstStrayFilesOffset = m_lstStrayNTFSFiles;
            return m_lstStrayNTFSFiles != null && m_lstStrayNTFSFiles.Count > 0;
        }

        /// <summary>
        /// Keeps the disk offset of each NTFS record ("FILE0") in a cluster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool ExamineClusterForNTFSFiles(ref byte[] p_byteDataBuffer, long p_longOffset)
        {
            bool boolReturn = false;
            // Every byte position is tested, and the bound keeps all five compared bytes inside
            // the buffer.
            for (int iBuffer = 0; iBuffer + 4 < p_byteDataBuffer.Length; iBuffer++)
            {
                if (p_byteDataBuffer[iBuffer] == 0x46 && p_byteDataBuffer[iBuffer + 1] == 0x49 && p_byteDataBuffer[iBuffer + 2] == 0x4C &&
                    p_byteDataBuffer[iBuffer + 3] == 0x45 && p_byteDataBuffer[iBuffer + 4] == 0x30)
                {
                    boolReturn = true;
                    if (m_lstStrayNTFSFiles == null)
                        m_lstStrayNTFSFiles = new List<long>();
                    // Offsets are stored as absolute disk offsets, cluster start plus position,
                    // and each is kept once.
                    if (!m_lstStrayNTFSFiles.Contains(p_longOffset + iBuffer))
                        m_lstStrayNTFSFiles.Add(p_longOffset + iBuffer);
                }
            }
            return boolReturn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CloneReader(out VHDReader p_objStorageReader, out PartitionInfo p_objPartitionInfo, out SysReader p_objSysStorageReader)
        {
            // The same instances are handed out, not copies, and the result is always true.
            p_objStorageReader = _storageReaderInstance;
            p_objPartitionInfo = _currentPartitionInfo;
            p_objSysStorageReader = _sysStorageReaderInstance;
            return true;
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaisePercentageEvent(int percentage)
        {
            // Values outside 0 to 100 are dropped, and nothing is raised when there is no
            // subscriber.
            if (eUpdatePercent != null && percentage >= 0 && percentage <= 100)
                eUpdatePercent(percentage);
        }

        #endregion
    }

    #endregion
}
