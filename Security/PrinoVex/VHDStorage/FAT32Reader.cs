/*
 * Reads a FAT32 partition inside a virtual disk and turns its 32-byte directory entries into
 * SysFolder and SysFile objects, announced through eFolderFoundEvent and eFileFoundEvent.
 * NormalScan creates the root and orphan folders, reads the root directory cluster by cluster
 * along the FAT chain, and then drains a queue of subdirectories. FormattedScan does the same with
 * disk offsets as folder node numbers and rejects repeated paths; it then sweeps every remaining
 * cluster for directory clusters, record signatures and raw file signatures. Every found item
 * lives in _allFolders, and ReadPath walks that map upward to build full paths, so parents must be
 * added before children and the root and orphan folders before anything else.
 * GetPartitionInformation must parse the boot sector before any scan, because every offset
 * computation reads _bootSector.
 */
#region Namespaces

using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using PrinoVex.IO;
using PrinoVex.Storage.IO;
using PrinoVex.FileSignatures;
using PrinoVex.VHDStorage.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using FAT32Structure = PrinoVex.VHDStorage.Core.FAT32Structure;
using Log = log4net;

#endregion

namespace PrinoVex.VHDStorage
{
    #region FAT32Reader

    /// <summary>
    /// Holds all scan state in instance fields, so one instance runs one scan at a time. NormalScan
    /// and FormattedScan each call Reset first and rebuild the tree from nothing.
    /// _fileAllocationTable, m_lstStrayNTFSFiles, m_VHDInternalData, FolderCount, FileCount and
    /// GenericDirectoryIterator survive Reset and carry over from one scan to the next.
    /// </summary>
    public class FAT32Reader : IFileSystemReader
    {
        #region Constants

        /// <summary>
        /// Node number of the root folder in NormalScan. ReadPath and the raise methods also read a
        /// ParentFolderID of 0 as "child of the root", which is why the root lists itself as its
        /// own parent.
        /// </summary>
        public const long RootFolderNodeNumberInFAT32 = 0;

        /// <summary>
        /// Node number of the folder that collects items whose parent is not in _allFolders.
        /// ReadPath falls back to _allFolders[-1][-1] in that case, so the orphan folder must be
        /// registered before any file or nested folder is added.
        /// </summary>
        public const long OrphanFolderNodeNumber = -1;

        /// <summary>
        /// Prefix for items with neither a long nor a short name; ValidateName appends a running
        /// count, giving NoName1, NoName2 and so on.
        /// </summary>
        public const string NoNameFileName = "NoName";

        public const string AllPendingFilesCSVReportFileName = "AllPendingFiles";

        public const string AllPendingFoldersCSVReportFileName = "AllPendingFolders";

        public const string AllFilesCSVReportFileName = "AllFiles";

        /// <summary>
        /// Together with the three constants below, IsClusterChainEnd treats 0, 1 and every value
        /// above 0x0FFFFFF7 as the end of a chain. Values 2 through 0x0FFFFFF7 inclusive are
        /// followed as next cluster numbers.
        /// </summary>
        public const uint EndOfClusterChain1 = 0;

        public const uint EndOfClusterChain2 = 1;

        public const uint EndOfClusterChain3 = 0x0FFFFFF7;

        public const uint EndOfClusterChain4 = 0xFFFFFFF;

        public const bool IsSystemFileShown = true;

        #endregion

        #region Fields

        /// <summary>
        /// Source of every disk read. Every offset computed in this class adds
        /// _currentPartitionInfo.Offset before it is passed to GetDataBufferFromDiskOffset.
        /// </summary>
        protected VHDReader _storageReaderInstance = null;
        protected PartitionInfo _currentPartitionInfo = null;
        SysReader _sysStorageReaderInstance = null;

        /// <summary>
        /// Null until ReadBootSector succeeds inside GetPartitionInformation.
        /// GetRootDirectoryDiskOffset, GetDiskOffsetFrom and GetFileAllocationTable read .Value,
        /// which throws InvalidOperationException if a scan starts before that.
        /// </summary>
        protected FAT32Structure.BootSectorOrVBR? _bootSector = null;

        /// <summary>
        /// Node numbers of files already placed in _allFolders. AddFile and AddFileFormattedScan
        /// test it to detect a collision and draw a fresh number.
        /// </summary>
        HashSet<long> _allFiles = null;
        /// <summary>
        /// Absolute disk offsets of clusters already read as directory data in the formatted scan.
        /// The sweep skips any cluster whose offset is in this set.
        /// </summary>
        HashSet<long> _allProcessedDiskOffsets = null;
        /// <summary>
        /// Clusters of the directory chain now being read. It is cleared when a new directory
        /// starts and checked before each chain step, so a FAT chain that loops back stops instead
        /// of recursing forever.
        /// </summary>
        HashSet<uint> _visitedDirectoryClusters = null;
        /// <summary>
        /// Maps a folder node number to that folder's contents. The inner dictionary holds the
        /// folder itself under its own node number, plus each of its files under the file node
        /// number. Subfolders are not listed in their parent's inner dictionary, only under their
        /// own key, so _allFolders[n][n] is folder n.
        /// </summary>
        Dictionary<long, Dictionary<long, object>> _allFolders = null;
        /// <summary>
        /// Items that arrived while their parent was unknown but whose node number was already
        /// registered. They are only recorded and written to CSV slots 3 and 4, never placed in the
        /// tree.
        /// </summary>
        Dictionary<long, SysFile> _allDuplicateFiles = null;
        Dictionary<long, SysFolder> _allDuplicateFolders = null;

        /// <summary>
        /// Plays two roles: it holds folders whose parent is not yet in _allFolders, and it is the
        /// work queue of directories still to be read, which the pending-folder methods drain.
        /// </summary>
        Dictionary<long, SysFolder> _allPendingFolders = null;
        /// <summary>
        /// Start cluster of each queued folder, keyed by the same node number as
        /// _allPendingFolders; the drains take both entries together.
        /// </summary>
        Dictionary<long, uint> _allPendingFolderClusters = null;
        /// <summary>
        /// Files that arrived before their parent folder was registered, keyed by file node number
        /// and reported to CSV slot 5.
        /// </summary>
        Dictionary<long, SysFile> _allPendingFiles = null;

        /// <summary>
        /// Node numbers whose directory has already been read in this scan. As a List, each
        /// Contains call walks every entry.
        /// </summary>
        List<long> _allProcessedFolderNumbers = null;

        /// <summary>
        /// Absolute disk offsets where ExamineClusterForNTFSFiles found its five-byte signature.
        /// Reset does not clear it, and ObtainStrayFileOffset hands out this same list.
        /// </summary>
        List<long> m_lstStrayNTFSFiles = null;
        /// <summary>
        /// Full paths of every folder and file accepted in a formatted scan; an item whose path is
        /// already here is rejected.
        /// </summary>
        List<string> RegisteredPath = null;
        /// <summary>
        /// Disk offsets of the first cluster of each file found in a formatted scan. The sweep
        /// skips these clusters so that a known file's start is not examined again.
        /// </summary>
        List<long> m_VHDInternalData = null;

        /// <summary>
        /// Seven report writers by slot: 0 failed items, 1 files, 2 folders, 3 duplicate files, 4
        /// duplicate folders, 5 pending files, 6 pending folders. Slot 0 exists only when error
        /// reports are on, and slots 1 to 6 only when FAT32 CSV reports are on. Every write checks
        /// the same setting that created its slot.
        /// </summary>
        CSVWriter[] _csvWriter = new CSVWriter[7];
        /// <summary>
        /// Cached copy of the first FAT, filled on first use by GetFileAllocationTable; Reset does
        /// not clear it.
        /// </summary>
        protected byte[] _fileAllocationTable = null;
        Int32 _count = 1;

        /// <summary>
        /// Running suffix for NoName items. Reset sets it back to 0, so names restart at NoName1 on
        /// each scan.
        /// </summary>
        Int32 _noNameFileIterator = 0;
        /// <summary>
        /// Counts of folders and files read in formatted scans. Reset does not clear them, so they
        /// add up across scans.
        /// </summary>
        public Int32 FolderCount = 0;
        public Int32 FileCount = 0;

        /// <summary>
        /// Disk offset of the root directory in the formatted scan, -1 until
        /// ReadRootDirectoryFormattedScan sets it. In that scan it plays the part that 0 plays in
        /// NormalScan: it is both the root's node number and the "child of the root" marker.
        /// </summary>
        long _rootDirectoryOffsetFormattedScan = -1;
        /// <summary>
        /// Next node number for generic folders made from stray directory clusters. It starts at
        /// 10000 and is never reset, and the folder name uses the value modulo 10000, so the first
        /// folder is numbered 10000 and named with suffix 0.
        /// </summary>
        public Int64 GenericDirectoryIterator = 10000;

        /// <summary>
        /// Next node number for files and normal-scan folders. The constructor and Reset both set
        /// it to 1, so this initial value is replaced before any scan.
        /// </summary>
        long _nodeIterator = 10;
        long _currentReadBytes = 0;
        /// <summary>
        /// Root node number of the formatted scan. CreateRootFolder(long) sets it to the root
        /// directory's disk offset, and generic and raw-files folders use it as their parent.
        /// </summary>
        public long RootFolderNodeNumberInFAT32FormattedScan = FAT32Reader.RootFolderNodeNumberInFAT32;
        /// <summary>
        /// Long name built so far from the long-name entries of the directory being read. It
        /// carries a name whose entries stop at a cluster boundary into the call that reads the
        /// next cluster.
        /// </summary>
        string _partialName;
        /// <summary>
        /// Relative folder for CSV reports. It is joined directly with the file name, so the
        /// trailing backslash is needed.
        /// </summary>
        public static string AllCSVReportDirectoryPath = ("Reports\\");
        /// <summary>
        /// Set by StopScan, possibly from another thread; volatile so that the loops polling it see
        /// the change. Each scan method clears it when it starts.
        /// </summary>
        private volatile bool _isStopScan = false;
        /// <summary>
        /// True once the raw-files folder exists in this scan. Reset clears it, so each formatted
        /// scan creates that folder exactly once.
        /// </summary>
        private bool m_boolIsRawFilesNodeCreated;

        private static readonly Log.ILog LoggerInstance = Log.LogManager.GetLogger(typeof(FAT32Reader));
        #endregion

        #region Properties

        /// <summary>
        /// Returns the PartitionInfo the reader already holds; both arguments are ignored and no
        /// boot sector is parsed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            return _currentPartitionInfo;
        }

        /// <summary>
        /// The getter throws NullReferenceException while no PartitionInfo is held, whereas the
        /// setter creates one on demand.
        /// </summary>
        public long PartitionOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo.Offset;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_currentPartitionInfo == null)
                    _currentPartitionInfo = new PartitionInfo();
                _currentPartitionInfo.Offset = value;
            }
        }

        /// <summary>
        /// The volume serial that GetPartitionInformation writes as eight hex digits; every
        /// FolderID and FileID built in this class embeds it.
        /// </summary>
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

        /// <summary>
        /// Name of the folder that stands for the partition's root.
        /// </summary>
        protected virtual string PartitionFolderName
        {
            // AddFolder renames the root to this value, and ReadPath uses it as the segment after
            // the label, so paths read \label\Partition(FAT32)\...
            get { return "Partition(FAT32)"; }
        }

        public PartitionInfo CurrentPartitionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// The file and folder events fire only for items placed in the tree, never for items
        /// parked as pending.
        /// </summary>
        public event DelFileFound eFileFoundEvent;
        public event DelFolderFound eFolderFoundEvent;
        public event DelGetActualOffset eGetActualOffset;
        public event DelGetBuffer eGetBufferEvent;
        /// <summary>
        /// Receives whole percentages. The normal-scan queue drain reports at most 90, and the
        /// sweep starts again from 0.
        /// </summary>
        public event UpdatePercent eUpdatePercent;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Stores the three collaborators without reading the disk, so GetPartitionInformation must
        /// follow before a scan. CSV writers are made here only when FAT32 CSV reports are on, and
        /// both scan methods create them again anyway.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FAT32Reader(VHDReader storageReaderInstance, PartitionInfo currentPartitionInfo, SysReader sysStorageReaderInstance)
        {
            _storageReaderInstance = storageReaderInstance;
            _currentPartitionInfo = currentPartitionInfo;
            _sysStorageReaderInstance = sysStorageReaderInstance;

            if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
                CreateCSVReports();
            _nodeIterator = 1;
        }

        /// <summary>
        /// Finalization only empties the collections through Reset; the writers in _csvWriter are
        /// left as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~FAT32Reader()
        {
            Reset();
        }

        #endregion

        #region Methods

        #region FAT32 Reader Partition Informaiton

        /// <summary>
        /// Parses the boot sector already stored in currentPartitionInfo.BootSector and fills in
        /// the serial, sector and cluster sizes, and the volume label. When no boot signature is
        /// found it returns false and leaves those fields unchanged; either way, the passed object
        /// becomes the reader's current PartitionInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool boolReturn = false;
            long rootDirectoryDiskOffset = -1;

            byte[] buffer = currentPartitionInfo.BootSector;
            boolReturn = ReadBootSector(ref buffer, out _bootSector);
            if (boolReturn)
            {
                // A FAT32 boot sector keeps the volume serial at byte 0x43. ToString("X") drops
                // leading zeros, so the loop pads to eight digits: 0x00A1B2C3 gives A1B2C3 and
                // then 00A1B2C3.
                String serialNo = BitConverter.ToUInt32(buffer, 0x43).ToString("X");
                if (serialNo.Length != 8)
                {
                    int iCount = 8 - serialNo.Length;
                    for (int i = 0; i < iCount; i++)
                    {
                        serialNo = "0" + serialNo;
                    }
                }
                currentPartitionInfo.PartitionID.ReaderId = serialNo;
                currentPartitionInfo.BytesPerSectors = _bootSector.Value.BytesPerLogicalSector;
                currentPartitionInfo.SectorsPerCluster = _bootSector.Value.LogicalSectorsPerCluster;
                // For example, 512 bytes per sector and 8 sectors per cluster give 4096 bytes per
                // cluster. That is the read size for every directory cluster and the stride of the
                // formatted-scan sweep.
                currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;

                // GetRootDirectoryDiskOffset uses the Offset of the PartitionInfo the reader held
                // before this call, because the field is replaced only at the end of this method.
                // A single sector is read, which is enough for the first directory entry.
                GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, SectorSizeConstants.Sector);
                currentPartitionInfo.PartitionLabel = String.Empty;

                // Byte 11 of the first root entry is its attribute byte. If the volume-label bit
                // is set, the first 11 bytes are taken as the label and trimmed of their space
                // padding.
                byte tempValue = buffer[11];
                tempValue &= 0x08;
                if (tempValue == 8)
                {
                    currentPartitionInfo.PartitionLabel = Encoding.ASCII.GetString(buffer, 0x00, 11);
                    currentPartitionInfo.PartitionLabel = currentPartitionInfo.PartitionLabel.Trim();
                }
            }
            // Assigned even when parsing failed, so later calls see this object either way.
            _currentPartitionInfo = currentPartitionInfo;
            return boolReturn;
        }

        /// <summary>
        /// Runs the same steps as the overload above; partitionDetails is never read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo, Dictionary<String, Dictionary<String, String>> partitionDetails)
        {
            bool boolReturn = false;
            String serialNo = String.Empty;
            long rootDirectoryDiskOffset = -1;

            byte[] buffer = currentPartitionInfo.BootSector;
            boolReturn = ReadBootSector(ref buffer, out _bootSector);
            if (boolReturn)
            {
                serialNo = BitConverter.ToUInt32(buffer, 0x43).ToString("X");
                if (serialNo.Length != 8)
                {
                    int iCount = 8 - serialNo.Length;
                    for (int i = 0; i < iCount; i++)
                    {
                        serialNo = "0" + serialNo;
                    }
                }
                currentPartitionInfo.PartitionID.ReaderId = serialNo;
                currentPartitionInfo.BytesPerSectors = _bootSector.Value.BytesPerLogicalSector;
                currentPartitionInfo.SectorsPerCluster = _bootSector.Value.LogicalSectorsPerCluster;
                currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;

                GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, SectorSizeConstants.Sector);
                currentPartitionInfo.PartitionLabel = String.Empty;

                byte tempValue = buffer[11];
                tempValue &= 0x08;
                if (tempValue == 8)
                {
                    currentPartitionInfo.PartitionLabel = Encoding.ASCII.GetString(buffer, 0x00, 11);
                    currentPartitionInfo.PartitionLabel = currentPartitionInfo.PartitionLabel.Trim();
                }
            }
            _currentPartitionInfo = currentPartitionInfo;
            return boolReturn;
        }

        #endregion

        #region IFileSystemReader Methods

        #region FAT32 Reader Normal Scan

        /// <summary>
        /// Looks the file up in its parent's inner dictionary. An unknown parent node number makes
        /// the indexer throw KeyNotFoundException before the null test runs, and a key that maps to
        /// the folder itself yields null through the as cast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysFile GetFile(FileID fileID)
        {
            if (_allFolders[fileID.ParentFolderID.FolderNodeNumber] != null && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
                return _allFolders[fileID.ParentFolderID.FolderNodeNumber][fileID.FileNodeNumber] as SysFile;
            else
                return null;
        }

        /// <summary>
        /// Drops the file from its parent's inner dictionary only. Its node number stays in
        /// _allFiles, so later collision checks still treat that number as taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Remove(FileID fileID)
        {
            bool boolReturn = false;
            if (_allFolders[fileID.ParentFolderID.FolderNodeNumber] != null && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
            {
                _allFolders[fileID.ParentFolderID.FolderNodeNumber].Remove(fileID.FileNodeNumber);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Runs a directory-tree scan: root and orphan folders, then the root directory, then the
        /// queue of subdirectories that reading fills. Each step runs only if the previous one
        /// returned true, and the result is that of the last step run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            _isStopScan = false;
            CreateCSVReports();
            bool boolReturn = false;
            // Reset must come before CreateRootFolder: AddFolder renumbers any folder whose node
            // number is already present, so a root left over from an earlier scan would push the
            // new root off node 0.
            Reset();
            boolReturn = CreateRootFolder();
            if (boolReturn)
            {
                boolReturn = CreateOrphanFolder();
                if (boolReturn)
                {
                    boolReturn = ReadRootDirectory();
                    if (boolReturn)
                        boolReturn = ProcessPendingFolders(_allPendingFolders, _allPendingFolderClusters);
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Registers the root as node 0 with itself as parent, so RaiseFolderFoundEvent accepts it
        /// with no parent registered. AddFolder later replaces the name with PartitionFolderName,
        /// and ReadPath replaces the FolderPath set here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRootFolder()
        {
            bool boolReturn = true;
            SysFolder rootFolder = new SysFolder();
            rootFolder.Name = Common.RootFolderName;
            rootFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName;
            rootFolder.FolderType = 0;
            FolderID rootID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RootFolderNodeNumberInFAT32.ToString());
            rootID.FolderNodeNumber = RootFolderNodeNumberInFAT32;
            rootFolder.FolderID = rootID;
            rootFolder.ParentFolderID = RootFolderNodeNumberInFAT32;
            RaiseFolderFoundEvent(rootFolder);
            return boolReturn;
        }

        /// <summary>
        /// Registers the orphan folder as node -1 under the root. Because its parent is 0, ReadPath
        /// gives it the path \label\Partition(FAT32)\ followed by its name, replacing the path set
        /// here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateOrphanFolder()
        {
            bool boolReturn = true;
            SysFolder orphanFolder = new SysFolder();
            orphanFolder.Name = Common.OrphanFolderName;
            orphanFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + orphanFolder.Name;
            orphanFolder.FolderType = 0;
            FolderID orphanID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString());
            orphanID.FolderNodeNumber = OrphanFolderNodeNumber;
            orphanFolder.FolderID = orphanID;
            orphanFolder.ParentFolderID = RootFolderNodeNumberInFAT32;
            RaiseFolderFoundEvent(orphanFolder);
            return boolReturn;
        }

        /// <summary>
        /// Places a folder in _allFolders and raises eFolderFoundEvent when it is the root, a child
        /// of the root, or a child of a registered folder. Otherwise it parks the folder in
        /// _allPendingFolders, and also records it as a duplicate when its node number is already
        /// registered. The CSV rows written follow the branch taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            bool boolReplaceInPending = false;
            bool boolAddInAllDuplicateFolders = false;
            bool boolAddInAllPendingFolder = false;
            if (folder != null)
            {
                if (_allFolders == null)
                    _allFolders = new Dictionary<long, Dictionary<long, object>>();

                // In NormalScan a folder is only discovered by reading its parent's cluster, which
                // happens after the parent was raised, so the first branch is the usual one.
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32 || folder.ParentFolderID == RootFolderNodeNumberInFAT32 || _allFolders.ContainsKey(folder.ParentFolderID))
                {
                    AddFolder(folder, ref _allFolders);
                    if (eFolderFoundEvent != null)
                        eFolderFoundEvent(folder);
                    boolReplaceInPending = true;
                }
                else
                {
                    if (_allPendingFolders == null)
                        _allPendingFolders = new Dictionary<long, SysFolder>();

                    // The pending flag is set whether or not the node number was already pending,
                    // so a repeat still writes a pending-folders row.
                    boolAddInAllPendingFolder = true;
                    if (!_allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        _allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }
                    else
                        boolAddInAllPendingFolder = true;

                    if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        if (_allDuplicateFolders == null)
                            _allDuplicateFolders = new Dictionary<long, SysFolder>();
                        // Dictionary.Add throws ArgumentException if the same node number is
                        // recorded as a duplicate twice.
                        _allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                        boolAddInAllDuplicateFolders = true;
                    }
                }

                if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
                {
                    if (boolReplaceInPending)
                        _csvWriter[2].AddRow(folder);

                    if (boolAddInAllDuplicateFolders)
                        _csvWriter[4].AddRow(folder);

                    if (boolAddInAllPendingFolder)
                        _csvWriter[6].AddRow(folder);
                }
            }
        }

        /// <summary>
        /// Places a file under its parent in _allFolders and raises eFileFoundEvent when the parent
        /// is the root or already registered. Otherwise the file goes to _allPendingFiles and, if
        /// its node number is already used, to _allDuplicateFiles as well. For any parent other
        /// than 0, _allFolders must already exist; CreateRootFolder guarantees that.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileFoundEvent(SysFile file)
        {
            bool boolReplaceInPending = false;
            bool boolAddInAllPendingFiles = false;
            bool boolAddInAllDuplicateFiles = false;
            if (file != null)
            {
                if (_allFiles == null)
                    _allFiles = new HashSet<long>();

                if (file.FileID.ParentFolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32 || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    AddFile(file, ref _allFiles);
                    boolReplaceInPending = true;
                    if (eFileFoundEvent != null)
                        eFileFoundEvent(file);
                }
                else
                {
                    if (_allPendingFiles == null)
                        _allPendingFiles = new Dictionary<long, SysFile>();

                    boolAddInAllPendingFiles = true;
                    if (!_allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                    {
                        _allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                    }

                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (_allDuplicateFiles == null)
                            _allDuplicateFiles = new Dictionary<long, SysFile>();
                        _allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                        boolAddInAllDuplicateFiles = true;
                    }
                }

                if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
                {
                    if (boolReplaceInPending)
                        _csvWriter[1].AddRow(file);

                    if (boolAddInAllDuplicateFiles)
                        _csvWriter[3].AddRow(file);

                    if (boolAddInAllPendingFiles)
                        _csvWriter[5].AddRow(file);
                }
            }
        }

        /// <summary>
        /// Sets a folder's FolderPath and PathSequence, or a file's FolderPath and FilePath, by
        /// walking parent links through _allFolders[n][n] up to the root. Example: label DATA,
        /// folder c under b (node 7), b under a (node 5), a under the root. The walk prepends \b,
        /// then \a, reaches node 0, and sets \DATA\Partition(FAT32)\a\b\c. If an ancestor's parent
        /// is not registered, the path becomes \label\, that ancestor's FolderPath, and the name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPath(object node)
        {
            bool boolReturn = false;

            if (node is SysFolder)
            {
                SysFolder folder = node as SysFolder;
                if (folder.PathSequence == null)
                    folder.PathSequence = new Dictionary<long, String>();

                // The root itself and its direct children get their path without a walk.
                // PathSequence receives the folder and, once the root is registered, the root's
                // name.
                if (folder.ParentFolderID == RootFolderNodeNumberInFAT32)
                {
                    if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32)
                    {
                        folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName;
                    }
                    else
                    {
                        folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + folder.Name;
                    }
                    folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);
                    if (_allFolders.ContainsKey(folder.ParentFolderID))
                    {
                        folder.PathSequence.Add(folder.ParentFolderID, (_allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder).Name);
                    }
                }
                else
                {
                    boolReturn = true;
                    string _folderPath = "";
                    // The orphan folder stands in when ParentFolderID is not registered, so the
                    // walk always starts from a real folder object.
                    SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(folder.ParentFolderID))
                        parentFolder = _allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder;

                    folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);

                    // Each pass climbs one level. The loop ends at the root, at an ancestor whose
                    // parent is not registered, or on a stop request, which leaves FolderPath
                    // unchanged.
                    while (boolReturn)
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32)
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + _folderPath + @"\" + folder.Name;
                            folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                            break;
                        }
                        _folderPath = @"\" + parentFolder.Name + _folderPath;
                        folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                        if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                            parentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                        else
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + parentFolder.FolderPath + @"\" + folder.Name;
                            folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                            break;
                        }
                    }
                    boolReturn = true;
                }
            }
            else if (node is SysFile)
            {
                // For a file the walk starts one level higher: the parent's name is written into
                // the path explicitly, and the loop climbs from the grandparent.
                SysFile file = node as SysFile;
                SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                if (_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    parentFolder = _allFolders[file.FileID.ParentFolderID.FolderNodeNumber][file.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                }

                // A file in the root gets \label\Partition(FAT32)\name, and a file in a child of
                // the root has that child's name added before its own.
                if (parentFolder.ParentFolderID == RootFolderNodeNumberInFAT32)
                {
                    if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32)
                    {
                        file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + file.Name;
                    }
                    else
                    {
                        file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + parentFolder.Name + @"\" + file.Name;
                    }
                }
                else
                {
                    boolReturn = true;
                    string folderPath = "";
                    SysFolder Folder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                        Folder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;

                    while (boolReturn)
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        if (Folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32)
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + folderPath + @"\" + parentFolder.Name + @"\" + file.Name;
                            break;
                        }
                        folderPath = @"\" + Folder.Name + folderPath;
                        if (_allFolders.ContainsKey(Folder.ParentFolderID))
                            Folder = _allFolders[Folder.ParentFolderID][Folder.ParentFolderID] as SysFolder;
                        else
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Folder.FolderPath + @"\" + file.Name;
                            break;
                        }
                    }
                    boolReturn = true;
                }
                // A file's FolderPath ends with the file's own name. That full path is appended to
                // FilePath, so each ReadPath call adds one entry.
                if (file.FilePath == null)
                    file.FilePath = new List<string>();
                file.FilePath.Add(file.FolderPath);
            }
            return boolReturn;
        }

        /// <summary>
        /// Stores a folder in _allFolders after ReadPath has set its path. The path is computed
        /// from the folder's original node number and parent, before any renumbering. A colliding
        /// node number is replaced by fresh numbers from _nodeIterator until it is free.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            bool boolReturn = false;
            if (folder != null)
            {
                if (allFolders == null)
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInFAT32)
                    folder.Name = PartitionFolderName;
                ReadPath(folder);
                // The loop ends only once folder.FolderID reports a node number not yet present in
                // allFolders.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    FolderID folderID = folder.FolderID;
                    folderID.FolderNodeNumber = _nodeIterator++;
                }

                // allFolders and _allFolders are the same dictionary here, since the caller passes
                // _allFolders by ref. The loop above has made the key free, so a null placeholder
                // is added and at once replaced by a new inner dictionary holding the folder.
                if (!_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    _allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Queues a folder and its start cluster for ProcessPendingFolders. Unlike the
        /// formatted-scan version, neither Add is guarded, so a node number already queued throws
        /// ArgumentException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolderToPendingState(SysFolder currentFolder, uint clusterNumber)
        {
            bool boolReturn = true;
            if (_allPendingFolders == null)
                _allPendingFolders = new Dictionary<long, SysFolder>();
            _allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);
            if (_allPendingFolderClusters == null)
                _allPendingFolderClusters = new Dictionary<long, uint>();
            _allPendingFolderClusters.Add(currentFolder.FolderID.FolderNodeNumber, clusterNumber);
            return boolReturn;
        }

        /// <summary>
        /// Stores a file in its parent's inner dictionary, creating that entry when the parent has
        /// no folder object yet, and records the node number in _allFiles. The path is computed
        /// before any renumbering, and the parent node number never changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            bool boolReturn = false;
            if (file != null)
            {
                if (allFiles == null)
                    allFiles = new HashSet<long>();
                if (file.FilePath == null)
                    file.FilePath = new List<string>();
                ReadPath(file);
                // The loop ends only once file.FileID reports a node number not in allFiles.
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    FileID fileID = file.FileID;
                    fileID.FileNodeNumber = _nodeIterator++;
                }
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                _allFiles.Add(file.FileID.FileNodeNumber);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Reads the first cluster of the data area and passes it to ReadAllEntries as cluster 2
        /// under node 0; the root's later clusters are reached through the FAT chain inside
        /// ReadAllEntries. The method is virtual, so a derived reader can supply a different root
        /// location.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool ReadRootDirectory()
        {
            long rootDirectoryDiskOffset;
            bool boolReturn = false;
            boolReturn = GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            if (boolReturn)
            {
                byte[] buffer = null;
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                if (boolReturn)
                {
                    // isDeleted, isOtherCluster and isLongName all start false: the root counts as
                    // live, this is its first cluster, and no long name is pending.
                    boolReturn = ReadAllEntries(ref buffer, RootFolderNodeNumberInFAT32, 2, false, false, false);
                }
            }
            return boolReturn;
        }
        
        /// <summary>
        /// Drains the queue of folders waiting to be read. Each pass takes one node number, removes
        /// it and its cluster, and reads that folder's first cluster with ReadAllEntries, which may
        /// queue more folders. _allProcessedFolderNumbers makes each node number be read at most
        /// once per scan, and a cluster number that counts as a chain end is skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessPendingFolders(Dictionary<long, SysFolder> pendingFolders, Dictionary<long, uint> pendingFoldersCluster)
        {
            bool boolReturn = true;
            SysFolder currentFolder = null;
            long currentParentNodeNumber = -1;
            uint currentClusterNumber = 0;

            int iValue = 1;
            int iPendingFolder = 1;
            int iPercentage = 0;
            if (pendingFolders != null && pendingFolders.Count > 0)
                iPendingFolder = pendingFolders.Count + 1;
            while (pendingFolders != null && pendingFolders.Count > 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                iValue++;
                iPercentage = (int)((iValue * 100.0) / iPendingFolder);
                if (this.eUpdatePercent != null)
                {
                    if (iPercentage >= 0 && iPercentage <= 100)
                    {
                        if (iPercentage == 100)
                            iPercentage = 90;
                        this.eUpdatePercent(iPercentage);
                    }
                }
                
                // Picks the key that enumerates last. ElementAt walks the keys, so each pick costs
                // time in proportion to the queue length.
                currentParentNodeNumber = pendingFolders.Keys.ElementAt(pendingFolders.Keys.Count - 1);
                if (pendingFolders.ContainsKey(currentParentNodeNumber))
                {
                    currentFolder = pendingFolders[currentParentNodeNumber];
                    boolReturn = pendingFolders.Remove(currentFolder.FolderID.FolderNodeNumber);
                }

                // When no cluster is recorded for the key, currentClusterNumber keeps its value
                // from the previous pass.
                if (pendingFoldersCluster != null && pendingFoldersCluster.Count > 0 && pendingFoldersCluster.ContainsKey(currentParentNodeNumber))
                {
                    currentClusterNumber = pendingFoldersCluster[currentParentNodeNumber];
                    boolReturn = pendingFoldersCluster.Remove(currentParentNodeNumber);
                }

                if (!IsClusterChainEnd(currentClusterNumber))
                {
                    if (_allProcessedFolderNumbers == null)
                        _allProcessedFolderNumbers = new List<long>();

                    if (!_allProcessedFolderNumbers.Contains(currentParentNodeNumber))
                    {
                        long diskOffset = -1;
                        _allProcessedFolderNumbers.Add(currentParentNodeNumber);
                        boolReturn = GetDiskOffsetFrom(currentClusterNumber, out diskOffset);
                        if (boolReturn)
                        {
                            byte[] buffer = null;
                            boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                            if (boolReturn)
                            {
                                // currentFolder.Deleted is passed down, so entries inside a
                                // deleted folder are marked deleted even when their own first byte
                                // is not 0xE5.
                                boolReturn = ReadAllEntries(ref buffer, currentParentNodeNumber, currentClusterNumber, currentFolder.Deleted, false, false);
                            }
                        }
                    }
                }
            }
            // Only the cluster map is cleared here; after a stop request the folders map may still
            // hold entries.
            if (pendingFoldersCluster != null)
                pendingFoldersCluster.Clear();
            return boolReturn;
        }

        /// <summary>
        /// Parses one directory cluster of 32-byte FAT entries, sending files to
        /// ReadFileFromFATEntry and folders to ReadDirectoryFromFATEntry. When it reaches the end
        /// of the cluster without an end marker, it reads the next cluster from the FAT and calls
        /// itself with isOtherCluster true. Long-name pieces build up in name and _partialName
        /// until the short entry they belong to. It returns false at once when the first cluster of
        /// a non-root folder does not start with dot entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool ReadAllEntries(ref byte[] buffer, long parentNodeNumber, uint currentClusterNumber, bool isDeleted, bool isOtherCluster, bool isLongName)
        {
            bool boolReturn = true;
            if (buffer != null && buffer.Length > 0)
            {
                int index = 0;
                string name = string.Empty;//short or long
                if (isLongName)
                {
                    name = _partialName;
                }
                else
                    _partialName = string.Empty;
                // A new directory, or the first call ever, starts with a fresh visited set;
                // continuation clusters add to the same set.
                if (!isOtherCluster || _visitedDirectoryClusters == null)
                {
                    if (_visitedDirectoryClusters == null)
                        _visitedDirectoryClusters = new HashSet<uint>();
                    _visitedDirectoryClusters.Clear();
                }
                _visitedDirectoryClusters.Add(currentClusterNumber);
                // At the loop test, index always points at the start of an entry. Inside the
                // branches it moves 11 bytes ahead to the attribute byte, then steps back before
                // advancing 32.
                while (!(index + 32 > buffer.Length))
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    // The test joins three inequalities with and, so one dot byte at offset 0, 32
                    // or 33 is enough to let the cluster through. A first cluster with no dot byte
                    // in any of those places stops the folder read with false, and none of its
                    // entries are raised.
                    if (!isOtherCluster && index == 0 && parentNodeNumber != RootFolderNodeNumberInFAT32 && buffer[index] != 0x2E && buffer[index + 32] != 0x2E && buffer[index + 32 + 1] != 0x2E)
                    {
                        boolReturn = false;
                        return boolReturn;
                    }
                    // Dot entries are skipped only as a pair at the current position, which in a
                    // first cluster is offset 0.
                    if (buffer[index] == 0x2E && buffer[index + 32] == 0x2E && buffer[index + 32 + 1] == 0x2E)
                    {
                        index = index + 32 * 2; //'.' & '..' entry found
                    }
                    else
                    {
                        index = index + 11;
                        // A 0x00 first byte ends the directory, and no further cluster is
                        // followed. A deleted entry starts with 0xE5 instead and is still parsed
                        // by the branches below.
                        if (buffer[index - 11] == 0x00) //Entry never used: the end of the directory
                        {
                            break;
                        }
                        else if (buffer[index] == 0x08)//Volume label entry
                        {
                            index = index - 11;
                            index = index + 32;
                        }
                        else if ((buffer[index] & 0x0F) == 0x0F) //Long Name
                        {
                            // A long-name entry stores 13 UTF-16 characters in three pieces, at
                            // bytes 1 to 10, 14 to 25 and 28 to 31. 0xFF bytes are turned into 0
                            // and every null is then dropped, so a last piece of "txt" followed by
                            // a terminator and 0xFFFF padding yields just "txt".
                            index = index - 11;
                            StringBuilder stringBuilder = new StringBuilder();
                            if (name == null)
                                name = "";
                            byte[] tempBuffer = new byte[10];
                            Array.Copy(buffer, index + 1, tempBuffer, 0, 10);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            tempBuffer = new byte[12];
                            Array.Copy(buffer, index + 14, tempBuffer, 0, 12);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            tempBuffer = new byte[4];
                            Array.Copy(buffer, index + 28, tempBuffer, 0, 4);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            String longNamePart = stringBuilder.ToString();
                            longNamePart = longNamePart.Replace("\0", string.Empty);
                            // Long-name entries come before their short entry in reverse order, so
                            // each piece is prepended. _partialName copies the result so a name
                            // cut off by the cluster end survives into the next call.
                            name = longNamePart + name;
                            _partialName = name;
                            index = index + 32;
                            isLongName = true;
                        }
                        else if ((buffer[index] & 0x10) == 0x10) //Folder Entry
                        {
                            // The folder reader receives index still pointing at the attribute
                            // byte and steps back 11 itself. name is then cleared so the next
                            // entry does not inherit this long name.
                            boolReturn = ReadDirectoryFromFATEntry(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            isLongName = false;
                            name = null;
                            index = index - 11;
                            index = index + 32;
                        }
                        else //File
                        {
                            // Deleted and live entries both reach this branch. The volume-label
                            // test above matches only an attribute byte of exactly 0x08, so
                            // entries with other attribute combinations end up here or in the
                            // folder branch.
                            boolReturn = ReadFileFromFATEntry(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            isLongName = false;
                            name = null;
                            index = index - 11;
                            index = index + 32;
                        }
                    }
                }
                // Reached when the loop ran to the end of the buffer rather than breaking on a
                // 0x00 entry or a stop. For a 4096-byte cluster index ends at 4096 and the chain
                // is followed; after a 0x00 break index is below 4096 and the chain is not
                // followed.
                if (!(index < buffer.Length))//End of cluster
                {
                    uint nextClusterNumber = EndOfClusterChain4;
                    // On failure ReadNextClusterFromFAT leaves uint.MaxValue, which
                    // IsClusterChainEnd counts as an end, so a failed FAT read ends the chain.
                    boolReturn = ReadNextClusterFromFAT(currentClusterNumber, out nextClusterNumber);
                    if (!IsClusterChainEnd(nextClusterNumber) && !_visitedDirectoryClusters.Contains(nextClusterNumber))
                    {
                        long diskOffset = -1;
                        boolReturn = GetDiskOffsetFrom(nextClusterNumber, out diskOffset);
                        if (boolReturn)
                        {
                            // buffer is replaced through ref, so the caller's variable ends up
                            // holding the last cluster read. Each further cluster adds one level
                            // of recursion, and the recursive call's result is not passed back.
                            boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                            if (boolReturn)
                                ReadAllEntries(ref buffer, parentNodeNumber, nextClusterNumber, isDeleted, true, isLongName);
                        }
                    }
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Turns one 32-byte short entry into a SysFile with the next node number, its long or
        /// short name, attributes, timestamps, start cluster, size and data runs, then passes it to
        /// RaiseFileFoundEvent. startIndex arrives pointing at the attribute byte, so 11 is
        /// subtracted first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadFileFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool boolReturn = true;
            startIndex = startIndex - 11;
            List<DataRunAttribute> dataRuns;
            SysFile file = new SysFile();

            // 0xE5 in the first byte marks a deleted entry; otherwise the file inherits the
            // deleted state of its containing folder.
            if (0xe5 == buffer[startIndex])
                file.Deleted = true;
            else
                file.Deleted = isDeleted;
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = _nodeIterator;
            file.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), parentNodeNumber.ToString());
            _nodeIterator++;
            if (isLongName)
                file.Name = name.Trim();
            // The short name is the trimmed 8-byte base, a dot, and the trimmed 3-byte extension:
            // "README  TXT" gives README.TXT, and a name with no extension ends in a bare dot.
            // Non-ASCII bytes, such as the 0xE5 of a deleted entry, decode as '?'. ValidateName
            // uses this as Name when no long name was given.
            file.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 8).Trim() + "." + Encoding.ASCII.GetString(buffer, startIndex + 8, 3).Trim();
            ValidateName(file);
            file.Attributes = buffer[startIndex + 0x0B]; //attribute byte
            ushort createdTimeInBytes, createdDateInBytes, LastAccessDateInBytes, ModifiedTimeInBytes, ModifiedDateInBytes;
            try
            {
                createdTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x0E);
                createdDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x10);
                // FAT packs dates as years since 1980 in bits 15-9, month in bits 8-5 and day in
                // bits 4-0. Times hold the hour in bits 15-11, minutes in bits 10-5 and seconds
                // divided by two in bits 4-0. Example: time 0x6B2F gives 0x6B2F >> 11 = 13,
                // (0x6B2F & 0x07E0) >> 5 = 25 and (0x6B2F & 0x1F) * 2 = 30, so 13:25:30.
                file.Created = new DateTime(((createdDateInBytes >> 9) + 1980), ((createdDateInBytes & 0x01E0) >> 5), ((createdDateInBytes & 0x001F)), (createdTimeInBytes >> 11), ((createdTimeInBytes & 0x07e0) >> 5), (createdTimeInBytes & 0x001F) * 2);
                LastAccessDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x12);
                // Only a date is stored for last access, so its time is midnight.
                file.LastAccess = new DateTime(((LastAccessDateInBytes >> 9) + 1980), ((LastAccessDateInBytes & 0x01E0) >> 5), ((LastAccessDateInBytes & 0x001F)), 0x0000, 0x0000, 0x0000);
                ModifiedTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x16);
                ModifiedDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x18);
                file.Modified = new DateTime(((ModifiedDateInBytes >> 9) + 1980), ((ModifiedDateInBytes & 0x01E0) >> 5), ((ModifiedDateInBytes & 0x001F)), (ModifiedTimeInBytes >> 11), ((ModifiedTimeInBytes & 0x07e0) >> 5), (ModifiedTimeInBytes & 0x001F) * 2);
            }
            catch (Exception ex)
            {
                // A zero or out-of-range field, such as month 0, makes the DateTime constructor
                // throw. The exception is logged and written to slot 0 when enabled, later
                // timestamps stay unset, and the file is still processed and raised.
                LoggerInstance.Error(ex.Message);
                if (ConfigurationSettings.IsErrorReportsGenerated)
                    _csvWriter[0].AddRow(file, ex.Message);
            }
            // The start cluster joins the high word at 0x14 with the low word at 0x1A; high 0x0001
            // and low 0x0002 give 65538.
            uint startClusterNumber = (uint)(BitConverter.ToUInt16(buffer, startIndex + 0x14) << 16);
            startClusterNumber += BitConverter.ToUInt16(buffer, startIndex + 0x1A);
            file.ReaderStream = startClusterNumber;
            // Both sizes are the byte size from the entry; SizeOnDisk is not rounded up to whole
            // clusters.
            file.ActualSize = file.SizeOnDisk = BitConverter.ToUInt32(buffer, startIndex + 0x1C);
            file.IsDataResident = false;
            // The runs are built from ReaderStream and ActualSize, so both must be set first.
            boolReturn = ConvertFAT32FileClustersChainToDataRuns(file, out dataRuns);
            file.VMReaderStream = dataRuns;
            if (IsShown(file))
                RaiseFileFoundEvent(file);
            return boolReturn;
        }

        /// <summary>
        /// Turns one short entry with the directory bit into a SysFolder with the next node number,
        /// raises it, and queues its start cluster for ProcessPendingFolders. Unlike the file
        /// reader, the ID and name are set inside the try before the timestamps, so a bad timestamp
        /// still leaves them in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDirectoryFromFATEntry(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool boolReturn = true;
            startIndex = startIndex - 11;
            SysFolder folder = new SysFolder();

            if (0xe5 == buffer[startIndex])
                folder.Deleted = true;
            else
                folder.Deleted = isDeleted;
            ushort createdTimeInBytes, createdDateInBytes, LastAccessDateInBytes, ModifiedTimeInBytes, ModifiedDateInBytes;
            try
            {
                folder.ParentFolderID = parentNodeNumber;
                // The FolderID is built from the partition Offset, and its PartitionID is then
                // replaced with the partition's PartitionID object.
                folder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.Offset.ToString(), _nodeIterator.ToString());
                folder.FolderID.FolderNodeNumber = _nodeIterator;
                folder.FolderID.PartitionID = _currentPartitionInfo.PartitionID;
                _nodeIterator++;
                if (isLongName)
                    folder.Name = name;
                // A folder's short name is the 11 raw bytes trimmed, with no dot between base and
                // extension.
                folder.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 11).Trim();

                ValidateName(folder);
                folder.Attributes = buffer[startIndex + 0x0B]; //attribute byte
                createdTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x0E);
                createdDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x10);
                folder.Created = new DateTime(((createdDateInBytes >> 9) + 1980), ((createdDateInBytes & 0x01E0) >> 5), ((createdDateInBytes & 0x001F)), (createdTimeInBytes >> 11), ((createdTimeInBytes & 0x07e0) >> 5), (createdTimeInBytes & 0x001F) * 2);
                LastAccessDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x12);
                folder.LastAccess = new DateTime(((LastAccessDateInBytes >> 9) + 1980), ((LastAccessDateInBytes & 0x01E0) >> 5), ((LastAccessDateInBytes & 0x001F)), 0x0000, 0x0000, 0x0000);
                ModifiedTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x16);
                ModifiedDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x18);
                folder.Modified = new DateTime(((ModifiedDateInBytes >> 9) + 1980), ((ModifiedDateInBytes & 0x01E0) >> 5), ((ModifiedDateInBytes & 0x001F)), (ModifiedTimeInBytes >> 11), ((ModifiedTimeInBytes & 0x07e0) >> 5), (ModifiedTimeInBytes & 0x001F) * 2);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.Message);
                if (ConfigurationSettings.IsErrorReportsGenerated)
                    _csvWriter[0].AddRow(folder, ex.Message);
            }
            // Uses the same high and low word split as for files. A folder entry whose two words
            // are both zero gives cluster 0, which ProcessPendingFolders counts as a chain end and
            // skips.
            long startClusterNumber = (BitConverter.ToUInt16(buffer, startIndex + 0x14) << 16);
            startClusterNumber += BitConverter.ToUInt16(buffer, startIndex + 0x1A);

            if (!string.IsNullOrEmpty(folder.Name) && string.Equals(folder.Name, "$RECYCLEBIN", StringComparison.InvariantCultureIgnoreCase))
            {
                folder.Name = Common.RecycleBinName;
            }
            // IsShown always returns true, so every folder is raised and queued.
            if (IsShown(folder))
            {
                RaiseFolderFoundEvent(folder);
                AddFolderToPendingState(folder, (uint)startClusterNumber);
            }
            return boolReturn;
        }

        #endregion

        #region FAT32 Reader Formatted Scan

        /// <summary>
        /// Reads the directory tree as NormalScan does, but with disk offsets as folder node
        /// numbers, then sweeps every cluster from the data-area start for directory clusters,
        /// record signatures and raw file signatures. The static
        /// RawDataReader.m_IsFirstSweepThroughVolumeComplete is set only when the root directory
        /// read succeeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            _isStopScan = false;
            CreateCSVReports();
            bool boolReturn = false;
            Reset();
            boolReturn = ReadRootDirectoryFormattedScan();
            if (boolReturn)
            {
                boolReturn = ProcessPendingFoldersFormattedScan(_allPendingFolders, _allPendingFolderClusters);
                // The queue is emptied before the sweep, so folders left over after a stop are not
                // carried into it.
                if(_allPendingFolders != null)
                _allPendingFolders.Clear();
                if (_allPendingFolderClusters != null)
                    _allPendingFolderClusters.Clear();
                boolReturn = TraverseRemainingBlock_Improved(); //Scan for Stray Files
                RawDataReader.m_IsFirstSweepThroughVolumeComplete = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Registers the formatted-scan root with both its node number and parent set to the given
        /// disk offset, and stores that offset in RootFolderNodeNumberInFAT32FormattedScan for
        /// generic and raw folders. It must run after _rootDirectoryOffsetFormattedScan is set,
        /// because the raise method compares against that field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRootFolder(long folderNodeNumber)
        {
            bool boolReturn = true;
            SysFolder rootFolder = new SysFolder();
            rootFolder.Name = Common.RootFolderName;
            rootFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName;
            rootFolder.FolderType = 0;
            FolderID rootID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), folderNodeNumber.ToString());
            rootID.FolderNodeNumber = folderNodeNumber;
            rootFolder.FolderID = rootID;
            rootFolder.ParentFolderID = folderNodeNumber;
            RootFolderNodeNumberInFAT32FormattedScan = folderNodeNumber;
            RaiseFolderFoundEventFormattedScan(rootFolder);
            return boolReturn;
        }

        /// <summary>
        /// The orphan folder keeps node -1 but takes the root's offset as parent, so
        /// ReadPathFormattedScan treats it as a child of the root.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateOrphanFolder(long parentFolderNodeNumber)
        {
            bool boolReturn = true;
            SysFolder orphanFolder = new SysFolder();
            orphanFolder.Name = Common.OrphanFolderName;
            orphanFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + orphanFolder.Name;
            orphanFolder.FolderType = 0;
            FolderID orphanID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), OrphanFolderNodeNumber.ToString());
            orphanID.FolderNodeNumber = OrphanFolderNodeNumber;
            orphanFolder.FolderID = orphanID;
            orphanFolder.ParentFolderID = parentFolderNodeNumber;
            RaiseFolderFoundEventFormattedScan(orphanFolder);
            return boolReturn;
        }

        /// <summary>
        /// Makes a folder flagged as deleted under the root to hold a directory cluster found by
        /// the sweep, returns its node number through the out parameter, and advances
        /// GenericDirectoryIterator. Example: with the iterator at 10003 the folder is numbered
        /// 10003 and named with suffix 3, and the iterator becomes 10004. If its path is already
        /// registered the folder is not stored, yet its number is still returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateGenericDirectory(out long f_longDirectroyNodeNumber)
        {
            bool boolReturn = true;
            f_longDirectroyNodeNumber = 0;
            SysFolder genericFolder = new SysFolder();
            genericFolder.Deleted = true;
            genericFolder.Name = Common.GenericParentFolderName + (GenericDirectoryIterator % 10000);
            genericFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + genericFolder.Name;
            genericFolder.FolderType = 0;
            FolderID tempID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), GenericDirectoryIterator.ToString());
            tempID.FolderNodeNumber = GenericDirectoryIterator;
            genericFolder.FolderID = tempID;
            genericFolder.ParentFolderID = RootFolderNodeNumberInFAT32FormattedScan;
            GenericDirectoryIterator++;
            f_longDirectroyNodeNumber = GenericDirectoryIterator - 1;
            RaiseFolderFoundEventFormattedScan(genericFolder);
            return boolReturn;
        }

        /// <summary>
        /// Makes the single parent folder, node -2 under the root, for files rebuilt from raw
        /// signatures; every extension folder uses -2 as its parent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRawFilesDirectory()
        {
            bool boolReturn = true;
            SysFolder rawFilesFolder = new SysFolder();
            rawFilesFolder.Deleted = true;
            rawFilesFolder.Name = Common.RawFilesParentFolderName;
            rawFilesFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + rawFilesFolder.Name;
            rawFilesFolder.FolderType = 0;
            FolderID tempID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), (-2L).ToString());
            tempID.FolderNodeNumber = -2L;
            rawFilesFolder.FolderID = tempID;
            rawFilesFolder.ParentFolderID = RootFolderNodeNumberInFAT32FormattedScan;
            RaiseFolderFoundEventFormattedScan(rawFilesFolder);
            m_boolIsRawFilesNodeCreated = true;
            return boolReturn;
        }

        /// <summary>
        /// Creates the folder for one recovered file type, named from the text after the last dot
        /// of the file name in upper case: recovered.jpg gives JPG, and a name with no dot is used
        /// whole. The node number comes from RawDataReader.InverseID of the type ID. It returns
        /// false only when an exception is thrown, for example on a null name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateExtensionFolder(int f_intFileTypeID, String p_strFileName)
        {
            bool boolReturn = false;
            try
            {
                SysFolder extensionFolder = new SysFolder();
                extensionFolder.Deleted = true;
                extensionFolder.Name = p_strFileName.Substring(p_strFileName.LastIndexOf(".") + 1).ToUpper();
                extensionFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + extensionFolder.Name;
                extensionFolder.FolderType = 0;
                FolderID tempID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RawDataReader.InverseID(f_intFileTypeID).ToString());
                tempID.FolderNodeNumber = RawDataReader.InverseID(f_intFileTypeID);
                extensionFolder.FolderID = tempID;
                extensionFolder.ParentFolderID = -2L;
                RaiseFolderFoundEventFormattedScan(extensionFolder);
                boolReturn = true;
            }
            catch(Exception ex)
            {
                LoggerInstance.Error(ex);
            }
            return boolReturn;
        }

        /// <summary>
        /// Replaces the raw file's FileID with a new one numbered from _nodeIterator and placed
        /// under the extension folder for its type, marks the file deleted, and raises it through
        /// the formatted-scan path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssignParentFolderToFile(int p_intFileTypeID, SysFile f_objFileFromRaw)
        {
            long extensionFolderNodeNumber = -1;
            extensionFolderNodeNumber = RawDataReader.InverseID(p_intFileTypeID);
            f_objFileFromRaw.Deleted = true;
            f_objFileFromRaw.FileID = new FileID();
            f_objFileFromRaw.FileID.FileNodeNumber = _nodeIterator;
            f_objFileFromRaw.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), extensionFolderNodeNumber.ToString());
            _nodeIterator++;
            if (IsShown(f_objFileFromRaw))
                RaiseFileFoundEventFormattedScan(f_objFileFromRaw);
        }

        /// <summary>
        /// Formatted-scan form of RaiseFolderFoundEvent: the root is recognised by
        /// _rootDirectoryOffsetFormattedScan instead of 0. When AddFolderFormattedScan rejects a
        /// folder because its path is already registered, the method returns with no event and no
        /// CSV row.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFolderFoundEventFormattedScan(SysFolder folder)
        {
            bool boolReplaceInPending = false;
            bool boolAddInAllDuplicateFolders = false;
            bool boolAddInAllPendingFolder = false;
            if (folder != null)
            {
                if (_allFolders == null)
                    _allFolders = new Dictionary<long, Dictionary<long, object>>();

                if (folder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan || folder.ParentFolderID == _rootDirectoryOffsetFormattedScan || _allFolders.ContainsKey(folder.ParentFolderID))
                {
                    if (!AddFolderFormattedScan(folder, ref _allFolders))
                        return;
                    if (eFolderFoundEvent != null)
                        eFolderFoundEvent(folder);
                    boolReplaceInPending = true;
                }
                else
                {
                    if (_allPendingFolders == null)
                        _allPendingFolders = new Dictionary<long, SysFolder>();

                    boolAddInAllPendingFolder = true;
                    if (!_allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        _allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                    }
                    else
                        boolAddInAllPendingFolder = true;

                    if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        if (_allDuplicateFolders == null)
                            _allDuplicateFolders = new Dictionary<long, SysFolder>();
                        _allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                        boolAddInAllDuplicateFolders = true;
                    }
                }

                if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
                {
                    if (boolReplaceInPending)
                        _csvWriter[2].AddRow(folder);

                    if (boolAddInAllDuplicateFolders)
                        _csvWriter[4].AddRow(folder);

                    if (boolAddInAllPendingFolder)
                        _csvWriter[6].AddRow(folder);
                }
            }
        }

        /// <summary>
        /// Formatted-scan form of RaiseFileFoundEvent. A file rejected by AddFileFormattedScan for
        /// a repeated path gets no event and no CSV row.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileFoundEventFormattedScan(SysFile file)
        {
            bool boolReplaceInPending = false;
            bool boolAddInAllPendingFiles = false;
            bool boolAddInAllDuplicateFiles = false;
            if (file != null)
            {
                if (_allFiles == null)
                    _allFiles = new HashSet<long>();

                if (file.FileID.ParentFolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    if (!AddFileFormattedScan(file, ref _allFiles))
                        return;
                    boolReplaceInPending = true;
                    if (eFileFoundEvent != null)
                        eFileFoundEvent(file);
                }
                else
                {
                    if (_allPendingFiles == null)
                        _allPendingFiles = new Dictionary<long, SysFile>();

                    boolAddInAllPendingFiles = true;
                    if (!_allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                    {
                        _allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                    }

                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (_allDuplicateFiles == null)
                            _allDuplicateFiles = new Dictionary<long, SysFile>();
                        _allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                        boolAddInAllDuplicateFiles = true;
                    }
                }

                if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
                {
                    if (boolReplaceInPending)
                        _csvWriter[1].AddRow(file);

                    if (boolAddInAllDuplicateFiles)
                        _csvWriter[3].AddRow(file);

                    if (boolAddInAllPendingFiles)
                        _csvWriter[5].AddRow(file);
                }
            }
        }

        /// <summary>
        /// Performs the same walk as ReadPath, with the formatted-scan root offset in place of node
        /// 0. It likewise requires the orphan folder to be registered at -1 before any file is
        /// added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPathFormattedScan(object node)
        {
            bool boolReturn = false;

            if (node is SysFolder)
            {
                SysFolder folder = node as SysFolder;
                if (folder.PathSequence == null)
                    folder.PathSequence = new Dictionary<long, String>();

                if (folder.ParentFolderID == _rootDirectoryOffsetFormattedScan)
                {
                    if (folder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan)
                    {
                        folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName;
                    }
                    else
                    {
                        folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + folder.Name;
                    }
                    folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);
                    if (_allFolders.ContainsKey(folder.ParentFolderID))
                    {
                        folder.PathSequence.Add(folder.ParentFolderID, (_allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder).Name);
                    }
                }
                else
                {
                    boolReturn = true;
                    string _folderPath = "";
                    SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(folder.ParentFolderID))
                        parentFolder = _allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder;

                    folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);

                    while (boolReturn)
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        if (parentFolder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan)
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + _folderPath + @"\" + folder.Name;
                            folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                            break;
                        }
                        _folderPath = @"\" + parentFolder.Name + _folderPath;
                        folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                        if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                            parentFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                        else
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + parentFolder.FolderPath + @"\" + folder.Name;
                            folder.PathSequence.Add(parentFolder.FolderID.FolderNodeNumber, parentFolder.Name);
                            break;
                        }
                    }
                    boolReturn = true;
                }
            }
            else if (node is SysFile)
            {
                SysFile file = node as SysFile;
                SysFolder parentFolder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                if (_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                {
                    parentFolder = _allFolders[file.FileID.ParentFolderID.FolderNodeNumber][file.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                }

                if (parentFolder.ParentFolderID == _rootDirectoryOffsetFormattedScan)
                {
                    if (parentFolder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan)
                    {
                        file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + file.Name;
                    }
                    else
                    {
                        file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + @"\" + parentFolder.Name + @"\" + file.Name;
                    }
                }
                else
                {
                    boolReturn = true;
                    string folderPath = "";
                    SysFolder Folder = _allFolders[OrphanFolderNodeNumber][OrphanFolderNodeNumber] as SysFolder;
                    if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                        Folder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;

                    while (boolReturn)
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        if (Folder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan)
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + PartitionFolderName + folderPath + @"\" + parentFolder.Name + @"\" + file.Name;
                            break;
                        }
                        folderPath = @"\" + Folder.Name + folderPath;
                        if (_allFolders.ContainsKey(Folder.ParentFolderID))
                            Folder = _allFolders[Folder.ParentFolderID][Folder.ParentFolderID] as SysFolder;
                        else
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Folder.FolderPath + @"\" + file.Name;
                            break;
                        }
                    }
                    boolReturn = true;
                }
                if (file.FilePath == null)
                    file.FilePath = new List<string>();
                file.FilePath.Add(file.FolderPath);
            }
            return boolReturn;
        }

        /// <summary>
        /// Works like AddFolder, but after computing the path it scans RegisteredPath, returns
        /// false if the same path is already there, and records the path on success. Two entries
        /// with the same name in the same folder, such as a deleted and a live copy, therefore keep
        /// only the first. The check is a linear pass, so its cost grows with every item found.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolderFormattedScan(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            bool boolReturn = false;
            if (folder != null)
            {
                if (allFolders == null)
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                if (folder.FolderID.FolderNodeNumber == _rootDirectoryOffsetFormattedScan)
                    folder.Name = PartitionFolderName;
                ReadPathFormattedScan(folder);
                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (String path in RegisteredPath)
                    {
                        if (String.Equals(path, folder.FolderPath))
                            return false;
                    }
                }

                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    FolderID folderID = folder.FolderID;
                    folderID.FolderNodeNumber = _nodeIterator++;
                }

                if (!_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    _allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                if (RegisteredPath != null)
                    RegisteredPath.Add(folder.FolderPath);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Unlike AddFolderToPendingState, both adds are guarded, so a node number already queued
        /// keeps its first folder and cluster. Because node numbers here are disk offsets, a
        /// directory met twice is queued once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolderToPendingStateFormattedScan(SysFolder currentFolder, uint clusterNumber)
        {
            bool boolReturn = true;
            if (_allPendingFolders == null)
                _allPendingFolders = new Dictionary<long, SysFolder>();
            if (!_allPendingFolders.ContainsKey(currentFolder.FolderID.FolderNodeNumber))
                _allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);
            if (_allPendingFolderClusters == null)
                _allPendingFolderClusters = new Dictionary<long, uint>();
            if (!_allPendingFolderClusters.ContainsKey(currentFolder.FolderID.FolderNodeNumber))
                _allPendingFolderClusters.Add(currentFolder.FolderID.FolderNodeNumber, clusterNumber);
            return boolReturn;
        }

        /// <summary>
        /// Applies the same path check as folders; a file whose full path is already registered is
        /// dropped with no event. Files and folders share RegisteredPath, so a file cannot take a
        /// path that a folder already has.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFileFormattedScan(SysFile file, ref HashSet<long> allFiles)
        {
            bool boolReturn = false;
            if (file != null)
            {
                if (allFiles == null)
                    allFiles = new HashSet<long>();
                if (file.FilePath == null)
                    file.FilePath = new List<string>();
                ReadPathFormattedScan(file);
                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (String path in RegisteredPath)
                    {
                        if (String.Equals(path, file.FolderPath))
                            return false;
                    }
                }
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    FileID fileID = file.FileID;
                    fileID.FileNodeNumber = _nodeIterator++;
                }
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                _allFiles.Add(file.FileID.FileNodeNumber);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                if (RegisteredPath != null)
                    RegisteredPath.Add(file.FolderPath);
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Reads the first root cluster, marks its offset as processed so the sweep skips it, sets
        /// the root offset, creates the root and orphan folders, and then parses the cluster. The
        /// order matters: the root offset must be set before CreateRootFolder, and both folders
        /// must exist before any entry is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadRootDirectoryFormattedScan()
        {
            long rootDirectoryDiskOffset;
            bool boolReturn = false;
            boolReturn = GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            if (boolReturn)
            {
                byte[] buffer = null;
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(rootDirectoryDiskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                if(_allProcessedDiskOffsets == null)
					_allProcessedDiskOffsets = new HashSet<long>();
                if (!_allProcessedDiskOffsets.Contains(rootDirectoryDiskOffset))
                    _allProcessedDiskOffsets.Add(rootDirectoryDiskOffset);
                _rootDirectoryOffsetFormattedScan = rootDirectoryDiskOffset;
                boolReturn = CreateRootFolder(rootDirectoryDiskOffset);
                if (boolReturn)
                {
                    boolReturn = CreateOrphanFolder(rootDirectoryDiskOffset);
                    if (boolReturn)
                    {
                        boolReturn = ReadAllEntriesFormattedScan(ref buffer, rootDirectoryDiskOffset, 2, false, false, false);
                    }
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Drains the queue as ProcessPendingFolders does, with three differences: it takes the
        /// first key instead of the last, reports no progress, and adds each cluster offset it
        /// reads to _allProcessedDiskOffsets so the sweep skips it. Keys are disk offsets, so
        /// _allProcessedFolderNumbers keeps a directory from being read twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessPendingFoldersFormattedScan(Dictionary<long, SysFolder> pendingFolders, Dictionary<long, uint> pendingFoldersCluster)
        {
            bool boolReturn = true;
            long currentParentNodeNumber = -1;
            uint currentClusterNumber = 0;
            int iValue = 1;
            SysFolder _currentPendingFolder = null;
            while (pendingFolders != null && pendingFolders.Count > 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                iValue++;
                currentParentNodeNumber = pendingFolders.Keys.ElementAt(0);
                if (pendingFolders.ContainsKey(currentParentNodeNumber))
                {
                    _currentPendingFolder = pendingFolders[currentParentNodeNumber];
                    boolReturn = pendingFolders.Remove(_currentPendingFolder.FolderID.FolderNodeNumber);
                }

                if (pendingFoldersCluster != null && pendingFoldersCluster.Count > 0 && pendingFoldersCluster.ContainsKey(currentParentNodeNumber))
                {
                    currentClusterNumber = pendingFoldersCluster[currentParentNodeNumber];
                    boolReturn = pendingFoldersCluster.Remove(currentParentNodeNumber);
                }

                if (!IsClusterChainEnd(currentClusterNumber))
                {
                    if (_allProcessedFolderNumbers == null)
                        _allProcessedFolderNumbers = new List<long>();

                    if (!_allProcessedFolderNumbers.Contains(currentParentNodeNumber))
                    {
                        long diskOffset = -1;
                        _allProcessedFolderNumbers.Add(currentParentNodeNumber);
                        boolReturn = GetDiskOffsetFrom(currentClusterNumber, out diskOffset);
                        if (boolReturn)
                        {
                            byte[] buffer = null;
                            boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
							if(_allProcessedDiskOffsets == null)
								_allProcessedDiskOffsets = new HashSet<long>();
                            if (!_allProcessedDiskOffsets.Contains(diskOffset))
                                _allProcessedDiskOffsets.Add(diskOffset);
                            if (boolReturn)
                            {
                                boolReturn = ReadAllEntriesFormattedScan(ref buffer, currentParentNodeNumber, currentClusterNumber, _currentPendingFolder.Deleted, false, false);
                            }
                        }
                    }
                }
            }
            if (pendingFoldersCluster != null)
                pendingFoldersCluster.Clear();
            return boolReturn;
        }

        /// <summary>
        /// Parses entries as ReadAllEntries does, with the root recognised by its offset. Each
        /// entry reader is wrapped in try/catch, so an entry whose timestamps fail is logged and
        /// skipped while parsing continues, and each continuation cluster is marked as processed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadAllEntriesFormattedScan(ref byte[] buffer, long parentNodeNumber, uint currentClusterNumber, bool isDeleted, bool isOtherCluster, bool isLongName)
        {
            bool boolReturn = true;
            if (buffer != null && buffer.Length > 0)
            {
                int index = 0;
                string name = string.Empty;//short or long
                if (isLongName)
                {
                    name = _partialName;
                }
                else
                    _partialName = string.Empty;
                if (!isOtherCluster || _visitedDirectoryClusters == null)
                {
                    if (_visitedDirectoryClusters == null)
                        _visitedDirectoryClusters = new HashSet<uint>();
                    _visitedDirectoryClusters.Clear();
                }
                _visitedDirectoryClusters.Add(currentClusterNumber);
                while (!(index + 32 > buffer.Length))
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    // Generic folders from the sweep pass this test, because
                    // IsDirectoryClusterFound has already required dot entries at the start of the
                    // cluster.
                    if (!isOtherCluster && index == 0 && parentNodeNumber != _rootDirectoryOffsetFormattedScan && buffer[index] != 0x2E && buffer[index + 32] != 0x2E && buffer[index + 32 + 1] != 0x2E)
                    {
                        boolReturn = false;
                        return boolReturn;
                    }
                    if (buffer[index] == 0x2E && buffer[index + 32] == 0x2E && buffer[index + 32 + 1] == 0x2E)
                    {
                        index = index + 32 * 2; //'.' & '..' entry found
                    }
                    else
                    {
                        index = index + 11;
                        if (buffer[index - 11] == 0x00) //Entry never used: the end of the directory
                        {
                            break;
                        }
                        else if (buffer[index] == 0x08)//Volume label entry
                        {
                            index = index - 11;
                            index = index + 32;
                        }
                        else if ((buffer[index] & 0x0F) == 0x0F) //Long Name
                        {
                            index = index - 11;
                            StringBuilder stringBuilder = new StringBuilder();
                            if (name == null)
                                name = "";
                            byte[] tempBuffer = new byte[10];
                            Array.Copy(buffer, index + 1, tempBuffer, 0, 10);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            tempBuffer = new byte[12];
                            Array.Copy(buffer, index + 14, tempBuffer, 0, 12);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            tempBuffer = new byte[4];
                            Array.Copy(buffer, index + 28, tempBuffer, 0, 4);
                            Replace(ref tempBuffer, 255, 0);
                            stringBuilder.Append(Encoding.Unicode.GetString(tempBuffer));
                            tempBuffer = null;

                            String longNamePart = stringBuilder.ToString();
                            longNamePart = longNamePart.Replace("\0", string.Empty);
                            name = longNamePart + name;
                            _partialName = name;
                            index = index + 32;
                            isLongName = true;
                        }
                        else if ((buffer[index] & 0x10) == 0x10) //Folder Entry
                        {
                            try
                            {
                                // ReadDirectoryFromFATEntryFormattedScan rethrows timestamp
                                // errors, so a folder with a bad date is logged here and is never
                                // raised or queued.
                                boolReturn = ReadDirectoryFromFATEntryFormattedScan(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            }
                            catch (Exception ex)
                            {
                                LoggerInstance.Error(ex.Message);
                            }
                            isLongName = false;
                            name = null;
                            index = index - 11;
                            index = index + 32;

                        }
                        else //File
                        {
                            try
                            {
                                boolReturn = ReadFileFromFATEntryFormattedScan(index, parentNodeNumber, buffer, isLongName, name, isDeleted);
                            }
                            catch (Exception ex)
                            {
                                LoggerInstance.Error(ex.Message);
                            }
                            isLongName = false;
                            name = null;
                            index = index - 11;
                            index = index + 32;
                        }
                    }
                }
                if (!(index < buffer.Length))//End of cluster
                {
                    uint nextClusterNumber = EndOfClusterChain4;
                    boolReturn = ReadNextClusterFromFAT(currentClusterNumber, out nextClusterNumber);
                    if (!IsClusterChainEnd(nextClusterNumber) && !_visitedDirectoryClusters.Contains(nextClusterNumber))
                    {
                        long diskOffset = -1;
                        boolReturn = GetDiskOffsetFrom(nextClusterNumber, out diskOffset);
                        if (boolReturn)
                        {
                            boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(diskOffset, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                            if (_allProcessedDiskOffsets == null)
                                _allProcessedDiskOffsets = new HashSet<long>();
                            if (!_allProcessedDiskOffsets.Contains(diskOffset))
                                _allProcessedDiskOffsets.Add(diskOffset);
                            if (boolReturn)
                                ReadAllEntriesFormattedScan(ref buffer, parentNodeNumber, nextClusterNumber, isDeleted, true, isLongName);
                        }
                    }
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Builds a SysFile as ReadFileFromFATEntry does, but a timestamp error is written to slot
        /// 0 when enabled and then rethrown, so the caller drops the file. It also records the disk
        /// offset of the file's first cluster in m_VHDInternalData and counts the file in
        /// FileCount.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadFileFromFATEntryFormattedScan(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool boolReturn = true;
            startIndex = startIndex - 11;
            List<DataRunAttribute> dataRuns;
            SysFile file = new SysFile();

            if (0xe5 == buffer[startIndex])
                file.Deleted = true;
            else
                file.Deleted = isDeleted;
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = _nodeIterator;
            file.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), parentNodeNumber.ToString());
            _nodeIterator++;
            if (isLongName)
                file.Name = name.Trim();
            file.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 8).Trim() + "." + Encoding.ASCII.GetString(buffer, startIndex + 8, 3).Trim();
            ValidateName(file);

            file.Attributes = buffer[startIndex + 0x0B]; //attribute byte
            try
            {
                ushort createdTimeInBytes, createdDateInBytes, LastAccessDateInBytes, ModifiedTimeInBytes, ModifiedDateInBytes;
                createdTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x0E);
                createdDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x10);
                file.Created = new DateTime(((createdDateInBytes >> 9) + 1980), ((createdDateInBytes & 0x01E0) >> 5), ((createdDateInBytes & 0x001F)), (createdTimeInBytes >> 11), ((createdTimeInBytes & 0x07e0) >> 5), (createdTimeInBytes & 0x001F) * 2);
                LastAccessDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x12);
                file.LastAccess = new DateTime(((LastAccessDateInBytes >> 9) + 1980), ((LastAccessDateInBytes & 0x01E0) >> 5), ((LastAccessDateInBytes & 0x001F)), 0x0000, 0x0000, 0x0000);
                ModifiedTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x16);
                ModifiedDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x18);
                file.Modified = new DateTime(((ModifiedDateInBytes >> 9) + 1980), ((ModifiedDateInBytes & 0x01E0) >> 5), ((ModifiedDateInBytes & 0x001F)), (ModifiedTimeInBytes >> 11), ((ModifiedTimeInBytes & 0x07e0) >> 5), (ModifiedTimeInBytes & 0x001F) * 2);
            }
            catch (Exception ex)
            {
                if (ConfigurationSettings.IsErrorReportsGenerated)
                {
                    var isAdded = true;
                    if (isAdded)
                    {
                        _csvWriter[0].AddRow(file, ex.Message);
                    }
                }
                throw;
            }
            
            uint startClusterNumber = (uint)(BitConverter.ToUInt16(buffer, startIndex + 0x14) << 16);
            startClusterNumber += BitConverter.ToUInt16(buffer, startIndex + 0x1A);
            file.ReaderStream = startClusterNumber;
            file.ActualSize = file.SizeOnDisk = BitConverter.ToUInt32(buffer, startIndex + 0x1C);
            file.IsDataResident = false;
            boolReturn = ConvertFAT32FileClustersChainToDataRuns(file, out dataRuns);
            if (dataRuns != null && dataRuns.Count > 0)
            {
                // Only the first run is recorded, because the loop breaks after one pass.
                foreach (var objDataRunFor in dataRuns)
                {
                    if (m_VHDInternalData == null)
                        m_VHDInternalData = new List<long>();
                    if (!m_VHDInternalData.Contains(objDataRunFor.VCNOffset))
                        m_VHDInternalData.Add(objDataRunFor.VCNOffset);
                    break;
                }
            }

            file.VMReaderStream = dataRuns;
            FileCount++;
            if (IsShown(file))
                RaiseFileFoundEventFormattedScan(file);
            return boolReturn;
        }

        /// <summary>
        /// Builds a SysFolder, then replaces its node number with the disk offset of its start
        /// cluster, so the same directory always gets the same number. Example: start cluster 5, 8
        /// sectors per cluster, 512-byte sectors, 32 reserved sectors and two 1000-sector FATs give
        /// the partition offset plus 1052672. ID, name and attributes are set before the try, and a
        /// timestamp error is rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDirectoryFromFATEntryFormattedScan(int startIndex, long parentNodeNumber, byte[] buffer, bool isLongName, string name, bool isDeleted)
        {
            bool boolReturn = true;
            startIndex = startIndex - 11;
            SysFolder folder = new SysFolder();

            if (0xe5 == buffer[startIndex])
                folder.Deleted = true;
            else
                folder.Deleted = isDeleted;
            folder.ParentFolderID = parentNodeNumber;
            folder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.Offset.ToString(), _nodeIterator.ToString());
            folder.FolderID.FolderNodeNumber = _nodeIterator;
            folder.FolderID.PartitionID = _currentPartitionInfo.PartitionID;
            _nodeIterator++;
            if (isLongName)
                folder.Name = name;
            folder.ShortName = Encoding.ASCII.GetString(buffer, startIndex, 11).Trim();
            ValidateName(folder);
            folder.Attributes = buffer[startIndex + 0x0B]; //attribute byte
            ushort createdTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x0E);
            ushort createdDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x10);
            try
            {
                folder.Created = new DateTime(((createdDateInBytes >> 9) + 1980), ((createdDateInBytes & 0x01E0) >> 5), ((createdDateInBytes & 0x001F)), (createdTimeInBytes >> 11), ((createdTimeInBytes & 0x07e0) >> 5), (createdTimeInBytes & 0x001F) * 2);
                ushort LastAccessDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x12);
                folder.LastAccess = new DateTime(((LastAccessDateInBytes >> 9) + 1980), ((LastAccessDateInBytes & 0x01E0) >> 5), ((LastAccessDateInBytes & 0x001F)), 0x0000, 0x0000, 0x0000);
                ushort ModifiedTimeInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x16);
                ushort ModifiedDateInBytes = BitConverter.ToUInt16(buffer, startIndex + 0x18);
                folder.Modified = new DateTime(((ModifiedDateInBytes >> 9) + 1980), ((ModifiedDateInBytes & 0x01E0) >> 5), ((ModifiedDateInBytes & 0x001F)), (ModifiedTimeInBytes >> 11), ((ModifiedTimeInBytes & 0x07e0) >> 5), (ModifiedTimeInBytes & 0x001F) * 2);
            }
            catch (Exception ex)
            {
                if (ConfigurationSettings.IsErrorReportsGenerated)
                {
                    var isAdded = true;
                    if (isAdded)
                    {
                        _csvWriter[0].AddRow(folder, ex.Message);
                    }
                }
                throw;
            }

            long startClusterNumber = (BitConverter.ToUInt16(buffer, startIndex + 0x14) << 16);
            startClusterNumber += BitConverter.ToUInt16(buffer, startIndex + 0x1A);
            long diskOffset = -1;
            boolReturn = GetDiskOffsetFrom((uint)startClusterNumber, out diskOffset);
            // Only FolderNodeNumber is replaced here; the string passed to the FolderID
            // constructor was the _nodeIterator value.
            folder.FolderID.FolderNodeNumber = diskOffset;
            if (!string.IsNullOrEmpty(folder.Name) && string.Equals(folder.Name, "$RECYCLEBIN", StringComparison.InvariantCultureIgnoreCase))
            {
                folder.Name = Common.RecycleBinName;
            }
            if (IsShown(folder))
            {
                // FolderCount also counts folders that RaiseFolderFoundEventFormattedScan then
                // rejects for a repeated path.
                FolderCount++;
                RaiseFolderFoundEventFormattedScan(folder);
                // The folder is queued even when it was rejected or parked as pending, keyed by
                // its disk offset.
                AddFolderToPendingStateFormattedScan(folder, (uint)startClusterNumber);
            }
            return boolReturn;
        }

        /// <summary>
        /// Sweeps from the data-area start to one sector before the partition end in
        /// Common.DefaultBufferSize chunks, one cluster at a time. A cluster already processed, or
        /// holding a known file's first cluster, is skipped. Any other cluster is searched for the
        /// record signature, checked for dot entries to rebuild a directory under a new generic
        /// folder, and otherwise checked for a raw file signature to rebuild a file under the
        /// raw-files tree. Unless a stop was requested, ReadLastChunk runs afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TraverseRemainingBlock_Improved()
        {
            long rootDirectoryDiskOffset;
            bool boolReturn = false;
            long _newParentFolderNodeNumber = 0;
            int blockByteLength = 0;
            int iFileTypeID = 0;
            GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            long currentOffset = rootDirectoryDiskOffset;
            // Example: a partition at offset 1048576 with TotalSpace 104857600 and 512-byte
            // sectors stops the sweep at 105905664.
            long TotalPartitionSpace = _currentPartitionInfo.Offset + _currentPartitionInfo.TotalSpace - _currentPartitionInfo.BytesPerSectors;
            int percentage = 0;
            if (this.eUpdatePercent != null)
                this.eUpdatePercent(percentage);
            while (currentOffset < TotalPartitionSpace)
            {
                if (_isStopScan)
                {
                    break;
                }
                byte[] buffer = null;
                try
                {
                    // The last read is shortened to the bytes left before the end. A null buffer
                    // or a read exception skips a whole DefaultBufferSize and continues.
                    boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(currentOffset, out buffer, (int)Math.Min(Common.DefaultBufferSize, TotalPartitionSpace - currentOffset));
                    if (buffer == null)
                    {
                        currentOffset += Common.DefaultBufferSize;
                        continue;
                    }
                    blockByteLength = 0;
                }
                catch (Exception)
                {
                    currentOffset += Common.DefaultBufferSize;
                    continue;
                }

                // Only whole clusters in the chunk are examined; with 4096-byte clusters the loop
                // runs while blockByteLength + 4096 <= buffer.Length.
                while (!(blockByteLength + _currentPartitionInfo.BytesPerCluster > buffer.Length))
                {
                    if (m_VHDInternalData != null && m_VHDInternalData.Count > 0)
                    {
                        // currentOffset + blockByteLength is this cluster's absolute disk offset,
                        // the same kind of value the directory and file readers recorded.
                        if (m_VHDInternalData.Contains(currentOffset + blockByteLength))
                        {
                            blockByteLength += (int)_currentPartitionInfo.BytesPerCluster;
                            continue;
                        }

                    }
                    iFileTypeID = -1;
                    byte[] clusterBuffer = new byte[_currentPartitionInfo.BytesPerCluster];
                    Array.Copy(buffer, blockByteLength, clusterBuffer, 0, _currentPartitionInfo.BytesPerCluster);
                    // _allProcessedDiskOffsets is non-null here, because
                    // ReadRootDirectoryFormattedScan creates it before FormattedScan reaches the
                    // sweep.
                    if (!_allProcessedDiskOffsets.Contains(currentOffset + blockByteLength))
                    {
                        // Only the side effect of collecting signature offsets is kept; the result
                        // is replaced at once by the directory test.
                        boolReturn = ExamineClusterForNTFSFiles(ref clusterBuffer, currentOffset + blockByteLength);
						boolReturn = IsDirectoryClusterFound(ref clusterBuffer);
                        if (boolReturn)
                            boolReturn = CreateGenericDirectory(out _newParentFolderNodeNumber);
                        if (boolReturn)
                        {
                            // The rebuilt directory's entries are marked deleted. The folders they
                            // queue are read at once and the queue is emptied, so each recovered
                            // tree is finished before the sweep moves on.
                            boolReturn = ReadAllEntriesFormattedScan(ref clusterBuffer, _newParentFolderNodeNumber, 2, true, false, false);
                            if (boolReturn)
                            {
                                boolReturn = ProcessPendingFoldersFormattedScan(_allPendingFolders, _allPendingFolderClusters);
                            }
                            if (_allPendingFolders != null)
                                _allPendingFolders.Clear();
                            if (_allPendingFolders != null)
                                _allPendingFolderClusters.Clear();
                        }
                        else if (FileTypeSignatures.IsRawDataFound(ref clusterBuffer, out iFileTypeID) && RawDataReader.CheckDuplication((currentOffset + blockByteLength)))
                        {
                            SysFile currentRawFile = null;
                            boolReturn = RawDataReader.GenerateFileFromRawData(_storageReaderInstance, CurrentPartitionInfo.BytesPerCluster, (currentOffset + blockByteLength), out currentRawFile, ref iFileTypeID, ref _allProcessedDiskOffsets);
                            if (boolReturn)
                                if (!m_boolIsRawFilesNodeCreated)
                                    boolReturn = CreateRawFilesDirectory();
                            if (boolReturn)
                            {
                                // The raw-files folder is made once per scan, and the extension
                                // folder for this type is made only if
                                // CheckIfFolderForExtensionIsCreated reports none in _allFolders.
                                // The file is assigned only when that creation succeeds or the
                                // folder already exists.
                                if (!RawDataReader.CheckIfFolderForExtensionIsCreated(iFileTypeID, ref _allFolders))
                                {
                                    if (CreateExtensionFolder(iFileTypeID, currentRawFile.Name))
                                        AssignParentFolderToFile(iFileTypeID, currentRawFile);
                                }
                                else
                                    AssignParentFolderToFile(iFileTypeID, currentRawFile);
                            }
                        }
                    }
                    blockByteLength += (int)_currentPartitionInfo.BytesPerCluster;
                }
                if (eUpdatePercent != null)
                {
                    // Both values are absolute disk offsets, so the figure is the current offset
                    // as a share of the end offset. For a partition that starts far into the disk,
                    // the first report is already above 0.
                    percentage = (int)((currentOffset * 100.0) / TotalPartitionSpace);
                    if (percentage >= 0 && percentage <= 100)
                    {
                        eUpdatePercent(percentage);
                    }
                }
                // Advances by the bytes actually read, so a shortened final read moves exactly to
                // the end.
                currentOffset += buffer.Length;
            }
            if (!_isStopScan)
                boolReturn = ReadLastChunk(TotalPartitionSpace, currentOffset);
            return boolReturn;
        }

        /// <summary>
        /// Reads from p_longStartOffset to p_longTotalPartitionSpace in one buffer and handles
        /// whole clusters as the sweep does, except that it skips clusters already marked, marks
        /// each cluster before examining it, and does not look for raw file signatures. A read
        /// exception returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadLastChunk(long p_longTotalPartitionSpace, long p_longStartOffset)
        {
            bool boolReturn = false;
            byte[] buffer = null;
            int percentage = 0;
            int blockByteLength = 0;
            long NewParentFolderNodeNumber = 0;
            try
            {
                boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(p_longStartOffset, out buffer, (int)(p_longTotalPartitionSpace - p_longStartOffset));
            }
            catch (Exception)
            {
                return false;
            }

            if (buffer != null && buffer.Length > 0)
            {
                while (!(blockByteLength + _currentPartitionInfo.BytesPerCluster > buffer.Length))
                {
                    byte[] clusterBuffer = new byte[_currentPartitionInfo.BytesPerCluster];
                    Array.Copy(buffer, blockByteLength, clusterBuffer, 0, _currentPartitionInfo.BytesPerCluster);

                    if (!_allProcessedDiskOffsets.Contains(p_longStartOffset + blockByteLength))
                    {
                        if (_allProcessedDiskOffsets == null)
                            _allProcessedDiskOffsets = new HashSet<long>();
                        if (!_allProcessedDiskOffsets.Contains(p_longStartOffset + blockByteLength))
                            _allProcessedDiskOffsets.Add(p_longStartOffset + blockByteLength);
                        else
                        {
                            break;
                        }
                        boolReturn = ExamineClusterForNTFSFiles(ref clusterBuffer, (p_longStartOffset + blockByteLength));
						boolReturn = IsDirectoryClusterFound(ref clusterBuffer);
                        if (boolReturn)
                            boolReturn = CreateGenericDirectory(out NewParentFolderNodeNumber);
                        if (boolReturn)
                        {
                            boolReturn = ReadAllEntriesFormattedScan(ref clusterBuffer, NewParentFolderNodeNumber, 2, true, false, false);
                            if (boolReturn)
                            {
                                boolReturn = ProcessPendingFoldersFormattedScan(_allPendingFolders, _allPendingFolderClusters);
                            }
                            if (_allPendingFolders != null)
                                _allPendingFolders.Clear();
                            if (_allPendingFolders != null)
                                _allPendingFolderClusters.Clear();
                        }
                    }
                    blockByteLength += (int)_currentPartitionInfo.BytesPerCluster;
                }
            }
            if (eUpdatePercent != null)
            {
                // Progress here is computed from the start offset of the chunk, not its end.
                percentage = (int)((p_longStartOffset * 100.0) / p_longTotalPartitionSpace);
                if (percentage >= 0 && percentage <= 100)
                {
                    eUpdatePercent(percentage);
                }
            }
            return boolReturn;
        }

        /// <summary>
        ///  Method is used to fetch the Stray File Offsets
        /// </summary>
        /// <param name="p_lstStrayFilesOffset"> List of Stray File Offset</param>
        /// <returns>Boolean</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ObtainStrayFileOffset(out List<long> p_lstStrayFilesOffset)
        {
            bool boolReturn = false;
            p_lstStrayFilesOffset = null;
            if (m_lstStrayNTFSFiles != null && m_lstStrayNTFSFiles.Count > 0)
            {
                // Hands back the reader's own list, not a copy, so later sweeps keep adding to
                // what the caller holds; the result is null and false when nothing was found.
                p_lstStrayFilesOffset = m_lstStrayNTFSFiles;
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// Method is used to Find NTFS File By Scanning Manual Cluster
        /// </summary>
        /// <param name="p_byteDataBuffer">Cluster data to examine</param>
        /// <param name="p_longOffset">Disk offset of the cluster</param>
        /// <returns>Boolean</returns>

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool ExamineClusterForNTFSFiles(ref byte[] p_byteDataBuffer, long p_longOffset)
        {
            bool boolReturn = false;

            if (p_byteDataBuffer != null && p_byteDataBuffer.Length >= 4)
            {
                // Tests every position where the five-byte signature fits, that is positions 0 to
                // Length - 5, and records each match's absolute disk offset once. The
                // List.Contains check walks the whole list for every match.
                for (int iBuffer = 0; iBuffer < p_byteDataBuffer.Length; iBuffer++)
                {
                    if (iBuffer < (p_byteDataBuffer.Length - 4))
                        if (p_byteDataBuffer[iBuffer] == 0x46 &&
                            p_byteDataBuffer[iBuffer + 1] == 0x49 &&
                            p_byteDataBuffer[iBuffer + 2] == 0x4C &&
                            p_byteDataBuffer[iBuffer + 3] == 0x45 &&
                            p_byteDataBuffer[iBuffer + 4] == 0x30)
                        {
                            boolReturn = true;
                            if (m_lstStrayNTFSFiles == null)
                                m_lstStrayNTFSFiles = new List<long>();
                            if (!m_lstStrayNTFSFiles.Contains(p_longOffset + iBuffer))
                                m_lstStrayNTFSFiles.Add((p_longOffset + iBuffer));
						}
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Returns the same three objects the reader holds. Nothing is copied, so the caller shares
        /// the disk reader and PartitionInfo with this instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CloneReader(out VHDReader p_objStorageReader, out TORTEZA.FileSystemItems.PartitionInfo p_objPartitionInfo, out SysReader p_objSysStorageReader)
        {
            bool boolReturn = false;
            p_objStorageReader = null;
            p_objPartitionInfo = null;
            p_objSysStorageReader = null;
            try
            {
                p_objStorageReader = _storageReaderInstance;
                p_objPartitionInfo = _currentPartitionInfo;
                p_objSysStorageReader = _sysStorageReaderInstance;
                boolReturn = true;
            }
            catch (Exception)
            {
                throw;
            }
            return boolReturn;
        }

        /// <summary>
        /// Loads the first FAT once, starting right after the reserved sectors and spanning
        /// sectors-per-FAT times bytes-per-sector, then returns the cached array on later calls.
        /// Example: 32 reserved sectors of 512 bytes put it at the partition offset plus 16384, and
        /// 1000 sectors per FAT give a 512000-byte table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual byte[] GetFileAllocationTable()
        {
            bool boolBytesRead = true;
            byte[] fileAllocationTable = null;
            if (_fileAllocationTable != null)
                fileAllocationTable = _fileAllocationTable;
            else
            {
                long fatTableOffset = _currentPartitionInfo.Offset + (_bootSector.Value.CountOfReservedLogicalSectors * _currentPartitionInfo.BytesPerSectors);
                boolBytesRead = _storageReaderInstance.GetDataBufferFromDiskOffset(fatTableOffset, out _fileAllocationTable, (int)((_bootSector.Value.NumberOfSectorsPerFAT * _bootSector.Value.BytesPerLogicalSector)));
                if (boolBytesRead)
                    fileAllocationTable = _fileAllocationTable;
            }
            return fileAllocationTable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateCSVReports()
        {
            bool boolReturn = false;
            // Each call makes fresh writers and replaces the array slots. The failed-items report
            // takes its folder from FAT16Reader.AllCSVReportDirectoryPath, and the six others from
            // this class's AllCSVReportDirectoryPath.
            if (ConfigurationSettings.IsErrorReportsGenerated)
            {
                //The constructor comes here before the partition's label is read: the label may be null
                _csvWriter[0] = new CSVWriter(FAT16Reader.AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel + " - Scan Report(Failed Items).csv");
                _count++;
                boolReturn = true;
            }
            if (ConfigurationSettings.IsCSVReportGeneratedForFAT32)
            {
                //Slots 1 to 6: files and folders found, duplicate files and folders, pending files and folders
                string[] reportNames = { AllFilesCSVReportFileName, "AllFolders", "AllDuplicateFiles", "AllDuplicateFolders", AllPendingFilesCSVReportFileName, AllPendingFoldersCSVReportFileName };
                for (int index = 0; index < reportNames.Length; index++)
                    _csvWriter[index + 1] = new CSVWriter(AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel + " - " + reportNames[index] + ".csv");
                boolReturn = true;
            }
            return boolReturn;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Parses the boot sector field by field in on-disk order, advancing index by each field's
        /// size. Trace: bytes per sector at 11, sectors per cluster at 13, reserved sectors at 14,
        /// FAT count at 16, 32-bit sectors per FAT at 36, root start cluster at 44, serial at 67
        /// (0x43), volume name at 71, FAT name at 82, then 420 bytes skipped to the signature at
        /// 510. Returns false with a null result when IsBootSignatureFound rejects the buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadBootSector(ref byte[] buffer, out FAT32Structure.BootSectorOrVBR? bootSector)
        {
            bool boolReturn = false;
            bootSector = null;
            if (_storageReaderInstance.IsBootSignatureFound(ref buffer))
            {
                int index = 0;

                FAT32Structure.BootSectorOrVBR tempBootSector;
                tempBootSector = new FAT32Structure.BootSectorOrVBR();

                // Reads four bytes from offset 0 for the jump field but advances only three, so
                // the OEM name starts at byte 3.
                tempBootSector.JumpInstruction = BitConverter.ToUInt32(buffer, index);
                index = index + 3;
                tempBootSector.OEMName = BitConverter.ToUInt64(buffer, index);
                index = index + 8;
                tempBootSector.BytesPerLogicalSector = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.LogicalSectorsPerCluster = buffer[index];
                index = index + 1;
                tempBootSector.CountOfReservedLogicalSectors = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.NumberOfCopiesOfFileAllocationTables = buffer[index];
                index = index + 1;
                tempBootSector.MaximumRootEntries = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.Unused = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.MediaDescriptor = buffer[index];
                index = index + 1;
                tempBootSector.SectorsPerFAT = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.SectorsPerTrack = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.NumberOfHeads = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.NumberOfHiddenSectorsInPartition = BitConverter.ToUInt32(buffer, index);
                index = index + 4;
                tempBootSector.NumberOfSectorsInPartition = BitConverter.ToUInt32(buffer, index);
                index = index + 4;
                tempBootSector.NumberOfSectorsPerFAT = BitConverter.ToUInt32(buffer, index);
                index = index + 4;
                tempBootSector.Flags = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.VersionOfFAT32Drive = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.StartClusterNumberOfRootDirectory = BitConverter.ToUInt32(buffer, index);
                index = index + 4;
                tempBootSector.FileInformationSectorNumber = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.BackupBootSectorNumber = BitConverter.ToUInt16(buffer, index);
                index = index + 2;
                tempBootSector.Reserved = new byte[12];
                Array.Copy(buffer, index, tempBootSector.Reserved, 0, 12);
                index = index + 12;
                tempBootSector.LogicalDriveNumberOfPartition = buffer[index];
                index = index + 1;
                tempBootSector.Unused1 = buffer[index];
                index = index + 1;
                tempBootSector.ExtendedSignature = buffer[index];
                index = index + 1;
                tempBootSector.SerialNumberOfPartition = BitConverter.ToUInt32(buffer, index);
                index = index + 4;
                tempBootSector.VolumeNameOfPartition = new byte[11];
                Array.Copy(buffer, index, tempBootSector.VolumeNameOfPartition, 0, 11);
                index = index + 11;
                tempBootSector.FATName = BitConverter.ToUInt64(buffer, index);
                index = index + 8;
                index = index + 420;
                tempBootSector.BootRecordSignature = BitConverter.ToUInt16(buffer, index);
                index = index + 2;

                bootSector = tempBootSector;
                boolReturn = true;
            }
            return boolReturn;
        }

        /// <summary>
        /// True when the first two entries are the dot and dot-dot entries: name bytes padded with
        /// spaces, attribute exactly 0x10, and byte 12 zero. A cluster shorter than 64 bytes never
        /// matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsDirectoryClusterFound(ref byte[] buffer)
        {
            bool bReturn = false;
            if (buffer != null && buffer.Length >= 64)
            {
                if (buffer[0] == 0x2E && buffer[1] == 0x20 && buffer[2] == 0x20 && buffer[3] == 0x20 && buffer[4] == 0x20 && buffer[5] == 0x20 && buffer[6] == 0x20 && buffer[7] == 0x20 && buffer[8] == 0x20 && buffer[9] == 0x20 && buffer[10] == 0x20 && buffer[11] == 0x10 && buffer[12] == 0x00
                    && buffer[32] == 0x2E && buffer[33] == 0x2E && buffer[34] == 0x20 && buffer[35] == 0x20 && buffer[36] == 0x20 && buffer[37] == 0x20 && buffer[38] == 0x20 && buffer[39] == 0x20 && buffer[40] == 0x20 && buffer[41] == 0x20 && buffer[42] == 0x20 && buffer[43] == 0x10 && buffer[44] == 0x00)
                    bReturn = true;
            }
            return bReturn;
        }

        /// <summary>
        /// Returns the first byte after the reserved sectors and all FAT copies, which is where
        /// GetDiskOffsetFrom places cluster 2. Example: 32 reserved sectors, two 1000-sector FATs
        /// and 512-byte sectors give the partition offset plus 1040384. The long cast makes the FAT
        /// product and the byte scaling run in 64 bits. Always returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool GetRootDirectoryDiskOffset(out long rootDirectoryOffset)
        {
            bool boolReturn = true;
            rootDirectoryOffset = -1;
            rootDirectoryOffset = (_currentPartitionInfo.Offset + (_bootSector.Value.CountOfReservedLogicalSectors + _bootSector.Value.NumberOfCopiesOfFileAllocationTables * (long)_bootSector.Value.NumberOfSectorsPerFAT) * _bootSector.Value.BytesPerLogicalSector);

            return boolReturn;
        }

        /// <summary>
        /// Converts a cluster number to an absolute disk offset: the data-area start plus (cluster
        /// - 2) clusters. Example: cluster 5, 8 sectors per cluster, 32 reserved sectors, two
        /// 1000-sector FATs and 512-byte sectors give (32 + 2000 + 24) × 512 = 1052672 past the
        /// partition offset. The subtraction is done in uint, so cluster 0 or 1 wraps to a value
        /// near 4.29 billion before it is scaled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool GetDiskOffsetFrom(uint startClusterNumber, out long diskOffset)
        {
            bool boolReturn = true;
            diskOffset = -1;
            diskOffset = _currentPartitionInfo.Offset;
            long RootDirectoryDiskOffset = (_bootSector.Value.CountOfReservedLogicalSectors + _bootSector.Value.NumberOfCopiesOfFileAllocationTables * (long)_bootSector.Value.NumberOfSectorsPerFAT);
            RootDirectoryDiskOffset += ((startClusterNumber - 2) * (long)_bootSector.Value.LogicalSectorsPerCluster);
            RootDirectoryDiskOffset *= _bootSector.Value.BytesPerLogicalSector;
            diskOffset += RootDirectoryDiskOffset;
            return boolReturn;
        }

        /// <summary>
        /// Builds one run per cluster until the runs cover the file size, then trims the last run
        /// to the bytes left. Example: 10000 bytes with 4096-byte clusters give runs of 4096, 4096
        /// and 1808. Live files follow the FAT, while deleted files take consecutive cluster
        /// numbers after the start without consulting it. Runs are not merged, a failed FAT read
        /// stops the loop, and a zero size leaves dataRuns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ConvertFAT32FileClustersChainToDataRuns(SysFile currentFile, out List<DataRunAttribute> dataRuns)
        {
            bool boolReturn = true;
            dataRuns = null;
            long currentFileTempSize = 0;
            uint startClusterNumber = (uint)currentFile.ReaderStream;
            while (currentFileTempSize < currentFile.ActualSize && _currentPartitionInfo.BytesPerCluster > 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                long diskOffset = -1;
                GetDiskOffsetFrom(startClusterNumber, out diskOffset);
                currentFileTempSize += _currentPartitionInfo.BytesPerCluster;
                DataRunAttribute dataRun = new DataRunAttribute();
                dataRun.VCNOffset = diskOffset;
                dataRun.ClusterLength = _currentPartitionInfo.BytesPerCluster;
                if (currentFileTempSize > currentFile.ActualSize)
                {
                    long diff = (currentFileTempSize - currentFile.ActualSize);
                    if (diff > 0)
                    {
                        dataRun.ClusterLength -= diff;
                    }
                }
                if (dataRuns == null)
                    dataRuns = new List<DataRunAttribute>();
                dataRuns.Add(dataRun);
                if (!currentFile.Deleted)
                    boolReturn = ReadNextClusterFromFAT(startClusterNumber, out startClusterNumber);
                else
                    startClusterNumber++;
                if (!boolReturn)
                {
                    break;
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Reads a cluster's 4-byte FAT entry; cluster 10 is bytes 40 to 43. The value is returned
        /// as stored, upper four bits included. A cluster past the end of the table returns false
        /// with uint.MaxValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool ReadNextClusterFromFAT(uint startClusterNumber, out uint nextClusterNumber)
        {
            bool boolReturn = false;
            nextClusterNumber = uint.MaxValue;
            byte[] buffer = GetFileAllocationTable();
            if (buffer != null && buffer.Length > 0)
            {
                long startIndex = (long)startClusterNumber * 4;
                if (!(buffer.Length < startIndex + 4))
                {
                    nextClusterNumber = BitConverter.ToUInt32(buffer, (int)startIndex);
                    boolReturn = true;
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Examples: 0 and 1 end a chain, 2 and 0x0FFFFFF7 continue it, and 0x0FFFFFF8 or
        /// uint.MaxValue end it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool IsClusterChainEnd(uint nextClusterNumber)
        {
            bool boolReturn = false;
            if (!(nextClusterNumber != EndOfClusterChain1 && nextClusterNumber != EndOfClusterChain2 && nextClusterNumber <= EndOfClusterChain3 && nextClusterNumber != EndOfClusterChain4))
                boolReturn = true;
            return boolReturn;
        }

        /// <summary>
        /// Replaces, in place, every byte equal to find with replace, and returns whether any byte
        /// changed. A stop request ends the pass early and leaves the remaining bytes untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Replace(ref byte[] buffer, byte find = 0xFF, byte replace = 0x00)
        {
            bool boolReturn = false;
            if (buffer != null && buffer.Length > 0)
            {
                for (int index = 0; index < buffer.Length; index++)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    if (buffer[index] == find)
                    {
                        buffer[index] = replace;
                        boolReturn = true;
                    }
                }
            }
            return boolReturn;
        }

        /// <summary>
        /// Fills an empty Name from ShortName, and when both are empty sets both to NoName plus the
        /// next counter value. A file's ShortName always contains at least the dot, so in practice
        /// only folders reach the NoName branch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ValidateName(object fileSystemItem)
        {
            if (fileSystemItem is SysFile)
            {
                if (String.IsNullOrEmpty((fileSystemItem as SysFile).Name))
                {
                    if (String.IsNullOrEmpty((fileSystemItem as SysFile).ShortName))
                    {
                        (fileSystemItem as SysFile).ShortName = NoNameFileName + (++_noNameFileIterator).ToString();
                        (fileSystemItem as SysFile).Name = (fileSystemItem as SysFile).ShortName;
                    }
                    else
                    {
                        (fileSystemItem as SysFile).Name = (fileSystemItem as SysFile).ShortName;
                    }
                }
            }
            if (fileSystemItem is SysFolder)
            {
                if (String.IsNullOrEmpty((fileSystemItem as SysFolder).Name))
                {
                    if (String.IsNullOrEmpty((fileSystemItem as SysFolder).ShortName))
                    {
                        (fileSystemItem as SysFolder).ShortName = NoNameFileName + (++_noNameFileIterator).ToString();
                        (fileSystemItem as SysFolder).Name = (fileSystemItem as SysFolder).ShortName;
                    }
                    else
                    {
                        (fileSystemItem as SysFolder).Name = (fileSystemItem as SysFolder).ShortName;
                    }
                }
            }
        }

        /// <summary>
        /// Always returns true, so every item found is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsShown(object fileSystemItem)
        {
            bool boolReturn = false;
            boolReturn = true;
            return boolReturn;
        }

        /// <summary>
        /// Returns everything stored under the folder's node number: the folder object itself and
        /// its files, but not its subfolders. Each file is first passed to the storage reader's
        /// FileSystemReader_eFileFoundEvent. An unknown node number throws KeyNotFoundException,
        /// and null is returned when no folders are registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            // The stop flag is cleared on entry and again on exit, so a stop requested before the
            // call does not block it and one requested during it does not outlast it.
            _isStopScan = false;

            object[] returnValue = null;
            if (_isStopScan)
                return returnValue;
            if (_allFolders != null && _allFolders.Count > 0)
            {
                Dictionary<long, object> files = _allFolders[p_objFolderID.FolderNodeNumber];
                foreach (Object objTemp in files.Values)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    if (objTemp is SysFile)
                        _storageReaderInstance.FileSystemReader_eFileFoundEvent(objTemp as SysFile);
                }
                if (files != null && files.Values != null && files.Values.Count > 0)
                    returnValue = files.Values.ToArray();
            }
            _isStopScan = false;
            return returnValue;
        }

        /// <summary>
        ///  Clears the in-memory collections held by the reader and resets its counters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Reset()
        {
            if (_allFiles != null && _allFiles.Count > 0) _allFiles.Clear();
            if (_allFolders != null && _allFolders.Count > 0) _allFolders.Clear();
            if (_allPendingFiles != null && _allPendingFiles.Count > 0) _allPendingFiles.Clear();
            if (_allPendingFolders != null && _allPendingFolders.Count > 0) _allPendingFolders.Clear();
            if (_allDuplicateFiles != null && _allDuplicateFiles.Count > 0) _allDuplicateFiles.Clear();
            if (_allDuplicateFolders != null && _allDuplicateFolders.Count > 0) _allDuplicateFolders.Clear();
            if (_allPendingFolderClusters != null && _allPendingFolderClusters.Count > 0) _allPendingFolderClusters.Clear();
            if (_allProcessedFolderNumbers != null && _allProcessedFolderNumbers.Count > 0) _allProcessedFolderNumbers.Clear();
            if (RegisteredPath != null && RegisteredPath.Count > 0) RegisteredPath.Clear();
            if (_allProcessedDiskOffsets != null && _allProcessedDiskOffsets.Count > 0) _allProcessedDiskOffsets.Clear();
            m_boolIsRawFilesNodeCreated = false;
            _currentReadBytes = 0;
            _count = 1;
            _noNameFileIterator = 0;
            // Node numbers restart at 1, as in the constructor, so files and normal-scan folders
            // are numbered the same way on every run.
            _nodeIterator = 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopScan()
        {
            // Only sets the flag. The loops in ReadPath, the entry readers, the queue drains, the
            // sweep and Replace test it and break, and each scan method clears it again when it
            // starts.
            _isStopScan = true;
        }
        #endregion

        #region UnSupported Methods

        /// <summary>
        /// Each public member in this group throws NotSupportedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeSerialize(string p_filePath)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetAllFiles()
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<SysFile> GetRootDirectoryFiles()
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SaveFile(object p_objParam)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Serialize(string p_filePath)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// A sweep that steps one sector at a time from the data-area start but reads a whole
        /// cluster at each step, so consecutive reads overlap. It skips offsets already processed,
        /// records record-signature offsets, marks each offset processed, and rebuilds directory
        /// clusters under parent -1, the orphan folder, with entries marked deleted. Progress is
        /// reported after every step.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TraverseRemainingBlock()
        {
            bool boolReturn = false;
            long rootDirectoryDiskOffset;
            boolReturn = GetRootDirectoryDiskOffset(out rootDirectoryDiskOffset);
            long TempLength = rootDirectoryDiskOffset;
            long TotalPartitionSpace = _currentPartitionInfo.Offset + _currentPartitionInfo.TotalSpace - _currentPartitionInfo.BytesPerSectors;
            int percentage = 0;
            if (this.eUpdatePercent != null)
                this.eUpdatePercent(percentage);
            while (TempLength < TotalPartitionSpace)
            {
                if (_isStopScan)
                {
                    break;
                }
                if (!_allProcessedDiskOffsets.Contains(TempLength))
                {
                    byte[] buffer = null;
                    boolReturn = _storageReaderInstance.GetDataBufferFromDiskOffset(TempLength, out buffer, (int)_currentPartitionInfo.BytesPerCluster);
                    if (buffer != null && buffer.Length >= 4)
                    {
                        for (int iBuffer = 0; iBuffer < buffer.Length; iBuffer++)
                        {
                            if (iBuffer < (buffer.Length - 4))
                                if (buffer[iBuffer] == 0x46 &&
                                    buffer[iBuffer + 1] == 0x49 &&
                                    buffer[iBuffer + 2] == 0x4C &&
                                    buffer[iBuffer + 3] == 0x45 &&
                                    buffer[iBuffer + 4] == 0x30)
                                {
                                    if (m_lstStrayNTFSFiles == null)
                                        m_lstStrayNTFSFiles = new List<long>();
                                    if (!m_lstStrayNTFSFiles.Contains(TempLength + iBuffer))
                                        m_lstStrayNTFSFiles.Add((TempLength + iBuffer));
								}
                        }
                    }
                    if (_allProcessedDiskOffsets == null)
                        _allProcessedDiskOffsets = new HashSet<long>();
                    if (!_allProcessedDiskOffsets.Contains(TempLength))
                        _allProcessedDiskOffsets.Add(TempLength);
                    else
                    {
                        break;
                    }
                    boolReturn = IsDirectoryClusterFound(ref buffer);
                    if (boolReturn)
                    {
                        boolReturn = ReadAllEntriesFormattedScan(ref buffer, -1, 2, true, false, false);
                        if (boolReturn)
                            boolReturn = ProcessPendingFoldersFormattedScan(_allPendingFolders, _allPendingFolderClusters);
                        if (_allPendingFolders != null)
                            _allPendingFolders.Clear();
                        if (_allPendingFolders != null)
                            _allPendingFolderClusters.Clear();
                    }
                }
                TempLength += _currentPartitionInfo.BytesPerSectors;
                if (eUpdatePercent != null)
                {
                    percentage = (int)((TempLength * 100.0) / TotalPartitionSpace);
                    if (percentage >= 0 && percentage <= 100)
                    {
                        eUpdatePercent(percentage);
                    }
                }
            }
            return boolReturn;
        }
        #endregion
        #endregion
        #endregion
    }
    #endregion
}
