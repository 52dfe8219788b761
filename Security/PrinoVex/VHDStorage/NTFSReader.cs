/*
 * Rebuilds the folder tree of an NTFS partition held in a virtual disk by parsing Master File
 * Table records into SysFolder and SysFile objects. NormalScan follows the table's own data runs,
 * while FormattedScan sweeps every record-sized slot of the partition and also carves raw files by
 * signature. Every parsed entry goes through RaiseFolderFoundEvent or RaiseFileFoundEvent. These
 * register the entry in _allFolders and RegisteredPath when its parent is known, and otherwise
 * park it in a pending dictionary. The two pending passes later drain these, attaching unresolved
 * items to the orphan folder. GetPartitionInformation or StartScan must run first to supply
 * cluster size, label, reader id and MFTStartOffset, and all scan state is shared fields that
 * Reset clears and the volatile stop flag interrupts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.CompilerServices;

using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;

using PrinoVex.Storage.IO;
using PrinoVex.FileSignatures;
using PrinoVex.IO;
using log4net;
using System.IO;
using System.Collections;

namespace PrinoVex.VHDStorage
{
    /// <summary>
    /// Each instance is bound to one partition: the constructor stores the readers and partition
    /// info, and every FolderID and FileID built here carries ReaderID and the partition id, so
    /// entries from different partitions stay apart. A scan method fills the folder and file
    /// collections; GetFolderObjects, GetFile and Remove then read or edit those collections, so
    /// they give results only after a scan has run.
    /// </summary>
    public class NTFSReader : IFileSystemReader
    {
        #region - Global Variables -

        /// <summary>
        /// Key of the root folder in _allFolders. ReadPath and the event methods treat any entry
        /// whose parent equals this value as a direct child of the root, and CreateRootFolder makes
        /// the root its own parent so it is accepted at once.
        /// </summary>
        public const long RootFolderNodeNumberInNTFS = 5;
        /// <summary>
        /// Node number of the folder that holds carved raw files; CreateExtensionFolder puts each
        /// per-extension folder under it.
        /// </summary>
        public const long LostPartitionNodeNumberInNTFS = -2;
        #region - Public Variables -

        /// <summary>
        /// Constant switch read by Logging; while it is false no per-entry detail is written to the
        /// log.
        /// </summary>
        private const bool IsDetailedLoggingEnabled = false;
        public const bool IsSystemFileShown = false;
        /// <summary>
        /// Prefix for entries whose file name attribute decodes to an empty string;
        /// ReadAttributeFileName appends a running counter, giving NoName1, NoName2 and so on.
        /// </summary>
        public const string NoName = "NoName";
        public const string AllOrphanCSVReportHeader = "Name, MFT Record Number, Parent MFT Record Number";
        #endregion

        #region - Private Variables -

        #region - Instances -

        /// <summary>
        ///     Instance for the storage reader instance.
        /// </summary>
        private VHDReader _storageReaderInstance;

        /// <summary>
        /// Partition geometry, label, offset and id used by every offset calculation and every id
        /// built here; GetPartitionInformation replaces it.
        /// </summary>
        private PartitionInfo _currentPartitionInfo;

        private SysReader _sysStorageReaderInstance;

        /// <summary>
        /// Report writers by slot: CreateCSVReports fills slot 0 for failed items, 1 for files, 2
        /// for folders and 7 for orphans, each only when its configuration flag is set. Other slots
        /// stay null, so every AddRow call is guarded by the same flag that created the writer.
        /// </summary>
        private CSVWriter[] _csvWriter = new CSVWriter[8];

        /// <summary>
        /// Node numbers of files already placed in _allFolders; a file arriving with one of these
        /// numbers gets a fresh number from _mftNodeNumber.
        /// </summary>
        private HashSet<long> _allFiles;

        public List<int> f_objRecordNo = new List<int>();

        /// <summary>
        /// Absolute disk offsets where data runs of parsed files start. ReadAttributeData adds to
        /// it, and ReadFormattedData skips any record slot starting at one of these offsets, so
        /// file content is not parsed as a record or carved as a raw file.
        /// </summary>
        private HashSet<long> m_VHDInternalData;

        /// <summary>
        /// Folder index: the outer key is a folder node number, and its inner dictionary holds the
        /// folder itself under that same key plus the files placed in it under their file node
        /// numbers. ReadPath reads parents as _allFolders[id][id], so this layout must be kept.
        /// </summary>
        private Dictionary<long, Dictionary<long, object>> _allFolders;

        /// <summary>
        /// Files that reach the pending branch of RaiseFileFoundEvent while their node number is
        /// already in _allFiles, keyed by node number.
        /// </summary>
        private Dictionary<long, SysFile> _allDuplicateFiles;

        /// <summary>
        /// Folders that reach the pending branch of RaiseFolderFoundEvent while their node number
        /// is already a key of _allFolders.
        /// </summary>
        private Dictionary<long, SysFolder> _allDuplicateFolders;

        /// <summary>
        /// Folders whose parent was not registered when they were found, keyed by node number;
        /// ProcessPendingMFTFolderEntries drains it after the record pass.
        /// </summary>
        private Dictionary<long, SysFolder> _allPendingFolders;

        /// <summary>
        /// Files waiting for their parent folder, keyed by file node number and drained by
        /// ProcessPendingMFTFileEntries after the folders.
        /// </summary>
        private Dictionary<long, SysFile> _allPendingFiles;

        /// <summary>
        /// Carved raw files found by the sweep, keyed by absolute disk offset, each value pairing
        /// the type id from the signature check with the file. ReadDataRun drops an entry when a
        /// parsed record's data run starts at the same offset; ProcessRawFiles places the rest and
        /// then sets the field to null.
        /// </summary>
        private Dictionary<long, KeyValuePair<int, SysFile>> _RawFiles;

        /// <summary>
        /// Disk ranges filled by RegisterVHDRegion, each widened by one megabyte on both sides, and
        /// tested inclusively by IsSectorBelongingToVHD; FormattedScan sets it to null when it
        /// ends.
        /// </summary>
        private List<KeyValuePair<long, long>> OffsetsToIgnore_VHD;

        /// <summary>
        /// Every path already accepted by AddFolder or AddFile. A later folder or file whose
        /// computed path equals one of these is rejected, which is how repeated copies of the same
        /// entry are dropped; the check is a linear scan over the whole list.
        /// </summary>
        private List<string> RegisteredPath;

        #endregion

        #region - Constants -

        #endregion

        #region - Normal Variables -

        /// <summary>
        /// Bytes read so far by ReadMasterFileTable; Reset sets it back to zero.
        /// </summary>
        private long _currentBytesRead;

        /// <summary>
        /// Next synthetic node number, handed out when a record number is already taken. It starts
        /// at 4294967295, above every value the Int32 record-number read can give, so synthetic
        /// numbers never meet real ones; each use post-increments it.
        /// </summary>
        private long _mftNodeNumber = 4294967295;
        
        private int _count = 1;

        /// <summary>
        /// Counter behind the NoName suffixes; Reset leaves it unchanged, so the numbering
        /// continues across scans of the same instance.
        /// </summary>
        private int _noNameFileNameIter;

        /// <summary>
        /// Set by StopScan, possibly from another thread, and polled by every long loop; volatile
        /// so each poll sees the latest write. The scan entry points clear it when they start.
        /// </summary>
        private volatile bool _isStopScan;

        /// <summary>
        /// True once CreateRawFilesDirectory has raised the raw-files folder, so that folder is
        /// created at most once per scan; Reset clears it.
        /// </summary>
        private bool m_boolIsRawFilesNodeCreated;

        /// <summary>
        /// Node number given to the next carved file in AssignParentFolderToFile, starting at 1 and
        /// incremented once per file.
        /// </summary>
        private long _nodeIterator = 1;

        /// <summary>
        /// Static report directory shared by all instances; GetDestinationReportPath appends to it
        /// in place, which changes it for every reader.
        /// </summary>
        public static string AllCSVReportDirectoryPath = "Reports\\";

        private string _orphansReportFileName = string.Empty;
        #endregion

        /// <summary>
        /// One log4net logger for the class, used by every catch block that logs and then
        /// continues.
        /// </summary>
        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(NTFSReader));

        private HashSet<long> _AllProcessedOffset = new HashSet<long>();
        #endregion
        #endregion

        #region - Interface Specific Items -
        #region - Public Events -

        /// <summary>
        ///     Event thrown when a file is found by the NTFSReader.
        /// </summary>
        public event DelFileFound eFileFoundEvent;

        /// <summary>
        ///     Event thrown when a folder is found by the NTFSReader.
        /// </summary>
        public event DelFolderFound eFolderFoundEvent;

        public event DelGetActualOffset eGetActualOffset;

        /// <summary>
        ///     Event thrown when a buffer is needed by the NTFSReader.
        /// </summary>
        public event DelGetBuffer eGetBufferEvent;

        /// <summary>
        /// Receives sweep progress from ReadFormattedData in the range 0 to 50; the other stages
        /// report through the storage reader's RaisePercentageEvent instead.
        /// </summary>
        public event UpdatePercent eUpdatePercent;
        #endregion

        #region - Public Methods -

        /// <summary>
        /// Returns the stored partition info; neither argument is read, so the boot sector itself
        /// is parsed only by GetPartitionInformation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            return _currentPartitionInfo;
        }
        
        /// <summary>
        /// Configures log4net from the application configuration, then stores the collaborators.
        /// storageReaderInstance and partitionInfo are required, and a null for either throws
        /// before anything is stored; sysStorageReaderInstance may be null because it is only
        /// handed back by CurrentSysStorageReaderInstance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NTFSReader(VHDReader storageReaderInstance, PartitionInfo partitionInfo, SysReader sysStorageReaderInstance)
        {
            log4net.Config.DOMConfigurator.Configure();
            if (storageReaderInstance == null || partitionInfo == null)
                throw new NotImplementedException("Parameters null exception");
                _storageReaderInstance = storageReaderInstance;
                _currentPartitionInfo = partitionInfo;
                _sysStorageReaderInstance = sysStorageReaderInstance;
        }

        /// <summary>
        /// Clears and drops the scan collections through Reset when the object is collected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~NTFSReader()
        {
            Reset();
        }
        #endregion

        #region - Interface Methods -
        public PartitionInfo CurrentPartitionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo; }
        }

        /// <summary>
        /// Absolute disk offset of the first MFT record, where ReadMasterFileTable starts reading.
        /// GetNTFSPartitionLabel sets it during GetPartitionInformation, and StartScan overrides
        /// it; as an auto-property it is zero until one of them runs.
        /// </summary>
        public long MFTStartOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

        public SysReader CurrentSysStorageReaderInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _sysStorageReaderInstance; }
        }

        public long PartitionOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo.Offset; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_currentPartitionInfo == null)
                    _currentPartitionInfo = new PartitionInfo();
                else
                    _currentPartitionInfo.Offset = value;
            }
        }

        /// <summary>
        /// Volume serial number as eight hex digits, written by GetPartitionInformation; every
        /// FolderID built in this class includes it, so it must be set before a scan.
        /// </summary>
        public string ReaderID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo.PartitionID.ReaderId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _currentPartitionInfo.PartitionID.ReaderId = value; }
        }

        /// <summary>
        /// Reads the partition through its own MFT. Report writers are opened before Reset, and the
        /// root and orphan folders are raised before any record because ReadPath falls back to the
        /// orphan folder at key -1. Pending folders are drained before pending files so files can
        /// reach folders that arrived late. The return value reflects only the last step, since
        /// each assignment overwrites success.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            _isStopScan = false;
            if (ConfigurationSettings.IsErrorReportsGenerated || ConfigurationSettings.IsCSVReportGeneratedForNTFS || ConfigurationSettings.IsReportGeneratedForOrphans)
            {
                CreateCSVReports();
            }
            bool success = false;
            // Reset leaves the report writers alone, so the writers just opened stay in use for
            // this scan.
            Reset();
            success = CreateRootFolder();
            if (success)
            {
                success = CreateOrphanFolder();
                if (success)
                {
                    // The pending passes run even when the table read failed, so entries parked
                    // before the failure are still placed.
                    success = ReadMasterFileTable();
                    success = ProcessPendingMFTFolderEntries(null);
                    success = ProcessPendingMFTFileEntries(null);
                }
            }
            return success;
        }

        #region - Create Folders -

        #region - Create RootFolder -

        /// <summary>
        /// Raises the synthetic root folder with node number 5 and itself as parent, so
        /// RaiseFolderFoundEvent accepts it immediately; AddFolder then renames it and ReadPath
        /// gives it the root path. Always returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRootFolder()
        {
            bool success = true;
            SysFolder rootFolder = new SysFolder();
            rootFolder.Name = Common.RootFolderName;
            rootFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + rootFolder.Name + "(NTFS)";
            rootFolder.FolderType = SysFolderType.NA;
            FolderID f_objFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RootFolderNodeNumberInNTFS.ToString());
            rootFolder.FolderID = f_objFolderID;
            f_objFolderID.FolderNodeNumber = RootFolderNodeNumberInNTFS;
            rootFolder.ParentFolderID = RootFolderNodeNumberInNTFS;
            RaiseFolderFoundEvent(rootFolder);
            return success;
        }

        /// <summary>
        /// Raises the folder with node number -1 under the root. Unresolved folders and files get
        /// -1 as their parent in the pending passes, and ReadPath starts from _allFolders[-1][-1]
        /// when a direct parent is unknown, so this folder must be registered right after the root
        /// and before any record.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateOrphanFolder()
        {
            bool success = true;
            SysFolder orphanFolder = new SysFolder();
            orphanFolder.Name = Common.OrphanFolderName;
            orphanFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + orphanFolder.Name;
            orphanFolder.FolderType = SysFolderType.NA;
            FolderID f_objFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), "-1");
            f_objFolderID.FolderNodeNumber = -1;
            orphanFolder.FolderID = f_objFolderID;
            orphanFolder.ParentFolderID = RootFolderNodeNumberInNTFS;
            RaiseFolderFoundEvent(orphanFolder);
            return success;
        }

        /// <summary>
        /// Raises the deleted-flagged folder that holds carved files, under the root with node
        /// number -2, and records that it now exists so ProcessRawFiles creates it only once per
        /// scan. Always returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRawFilesDirectory()
        {
            bool success = true;
            SysFolder f_objSysFolderRawData = new SysFolder();

            f_objSysFolderRawData.Deleted = true;
            f_objSysFolderRawData.Name = Common.RawFilesParentFolderName;
            f_objSysFolderRawData.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + f_objSysFolderRawData.Name;
            f_objSysFolderRawData.FolderType = SysFolderType.NA;

            FolderID f_objFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), LostPartitionNodeNumberInNTFS.ToString());
            f_objFolderID.FolderNodeNumber = LostPartitionNodeNumberInNTFS;
            f_objSysFolderRawData.FolderID = f_objFolderID;
            f_objSysFolderRawData.ParentFolderID = RootFolderNodeNumberInNTFS;

            RaiseFolderFoundEvent(f_objSysFolderRawData);

            m_boolIsRawFilesNodeCreated = true;
            return success;
        }

        /// <summary>
        /// Raises one folder per carved file type under the raw-files folder. The name is the
        /// upper-cased text after the last dot of the sample file name, so photo.jpg gives JPG; a
        /// name without a dot yields the whole name, as LastIndexOf returns -1 and Substring then
        /// starts at 0. The node number is InverseID of the type id, the same value
        /// AssignParentFolderToFile uses as parent. Failures are logged and return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateExtensionFolder(int f_intFileTypeID, string p_strFileName)
        {
            bool success = false;
            try
            {
                SysFolder f_objSysFolderRawData = new SysFolder();
                f_objSysFolderRawData.Deleted = true;
                f_objSysFolderRawData.Name = p_strFileName.Substring(p_strFileName.LastIndexOf(".") + 1).ToUpper();
                f_objSysFolderRawData.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + f_objSysFolderRawData.Name;
                f_objSysFolderRawData.FolderType = SysFolderType.NA;
                FolderID f_objFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), RawDataReader.InverseID(f_intFileTypeID).ToString());
                f_objFolderID.FolderNodeNumber = RawDataReader.InverseID(f_intFileTypeID);
                f_objSysFolderRawData.FolderID = f_objFolderID;
                f_objSysFolderRawData.ParentFolderID = LostPartitionNodeNumberInNTFS;
                RaiseFolderFoundEvent(f_objSysFolderRawData);
                success = true;
            }
            catch (Exception Ex)
            {
                LoggerInstance.Error(Ex);
            }
            return success;
        }
        #endregion

        #endregion

        #region - Assign Parent Folder to File -

        /// <summary>
        /// Places a carved file in its extension folder: it is marked deleted and given a fresh
        /// FileID numbered from _nodeIterator, with InverseID of the type id as its parent node
        /// number. It is raised only when its attributes lack the system bit, and
        /// RaiseFileFoundEvent then adds it or parks it as pending.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssignParentFolderToFile(int f_intFileTypeID, SysFile f_objFileFromRaw)
        {
            long mftRecordNumber = -1;
            mftRecordNumber = RawDataReader.InverseID(f_intFileTypeID);
            f_objFileFromRaw.Deleted = true;
            f_objFileFromRaw.FileID = new FileID();
            f_objFileFromRaw.FileID.FileNodeNumber = _nodeIterator;
            f_objFileFromRaw.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), mftRecordNumber.ToString());
            _nodeIterator++;
            if (IsMFTEntryShown(f_objFileFromRaw))
                RaiseFileFoundEvent(f_objFileFromRaw);
        }
        #endregion

        #region - Add to folder and file list -

        /// <summary>
        /// Registers a folder in the index. ReadPath first computes its path from the parents
        /// already registered; a path equal to one in RegisteredPath makes the call return false
        /// without adding anything, which callers treat as a duplicate to drop. A clashing node
        /// number is replaced from _mftNodeNumber, then the folder is stored in a new inner
        /// dictionary under its own key and its path is recorded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            bool status = false;
            if (folder != null)
            {
                if (allFolders == null)
                    allFolders = new Dictionary<long, Dictionary<long, object>>();
                // The root keeps node number 5 and is shown under this fixed name.
                if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS)
                    folder.Name="Partition (NTFS)";
                ReadPath(folder);
                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (string item in RegisteredPath)
                    {
                        if (string.Equals(item, folder.FolderPath))
                            return false;
                    }
                }
                // Example: a second folder arriving with a number already present becomes
                // 4294967295, the next clash 4294967296, and so on.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _mftNodeNumber++;
                }
                if (!allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                // The folder is stored inside its own bucket, which is where ReadPath and
                // GetFolderObjects read it back as _allFolders[id][id].
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                if (RegisteredPath != null)
                    RegisteredPath.Add(folder.FolderPath);
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Registers a file under its parent's bucket. The path is computed first and compared with
        /// RegisteredPath, so the same name in the same folder is added only once. The parent key
        /// is created with an empty bucket when missing. The file number goes into the _allFiles
        /// field directly; the ref parameter only serves the null check and the clash loop, and
        /// callers pass _allFiles itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            bool status = false;
            if (file != null)
            {
                if (allFiles == null)
                    allFiles = new HashSet<long>();

                if(file.FilePath == null)
                    file.FilePath = new List<string>();

                ReadPath(file);

                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (string item in RegisteredPath)
                    {
                        if (string.Equals(item, file.FolderPath))
                            return false;
                    }
                }
                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _mftNodeNumber++;
                }
                // A file whose parent was set to -1 by a pending pass lands in the orphan folder's
                // bucket here.
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>(); ;
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                _allFiles.Add(file.FileID.FileNodeNumber);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                if (RegisteredPath != null)
                    RegisteredPath.Add(file.FolderPath);

                status = true;
            }
            return status;
        }
        #endregion

        #region - Main Reading Mehods -

        #region - Reading MFT -

        /// <summary>
        /// Reads the table through its own first record. That record at MFTStartOffset describes
        /// the table; its data runs, already cut by ReadAttributeData into pieces of at most
        /// DefaultChunckSizeToWrite bytes, give the disk ranges holding the remaining records. Each
        /// range is read whole and parsed record by record until totalBytesRead reaches the table's
        /// ActualSize. If the first record's data is resident, nothing beyond it is read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadMasterFileTable()
        {
            bool status = false;
            byte[] dataBuffer = null;
            status = _storageReaderInstance.GetDataBufferFromDiskOffset(MFTStartOffset, out dataBuffer, Common.MFTRecordSize);
            _currentBytesRead = _currentBytesRead + dataBuffer.Length;
            _storageReaderInstance.RaisePercentageEvent(0);
            if (status)
            {
                object node = null;
                status = GetMFTFile(MFTStartOffset, 0, ref dataBuffer, out node, MFTStartOffset);

                #region - MFT File -
                if (status)
                {
                    SysFile MFTFile = node as SysFile;
                    if (IsMFTEntryShown(node))
                        RaiseFileFoundEvent(node as SysFile);
                    // Reading starts one record in because the first run begins at MFTStartOffset,
                    // whose record was already parsed above; index is reset to 0 after each run so
                    // later runs are parsed from their first byte.
                    int index = Common.MFTRecordSize;
                    long totalBytesRead = 0;
                    if (MFTFile.IsDataResident == false)
                    {
                        List<DataRunAttribute> dataRuns = MFTFile.VMReaderStream as List<DataRunAttribute>;
                        index = Common.MFTRecordSize;
                        long currentOffsetToRead = 0;
                        totalBytesRead = Common.MFTRecordSize;
                        int percent = 0;
                        foreach (DataRunAttribute dataRun in dataRuns)
                        {
                            if (_isStopScan)
                            {
                                break;
                            }
                            currentOffsetToRead = dataRun.VCNOffset;
                            status = _storageReaderInstance.GetDataBufferFromDiskOffset(currentOffsetToRead, out dataBuffer, (int)dataRun.ClusterLength);
                            if (status && dataBuffer != null && dataBuffer.Length > 0)
                            {
                                while (index < dataBuffer.Length)
                                {
                                    if (_isStopScan)
                                    {
                                        break;
                                    }
                                    // Stops once the table's real size is covered, so slack after
                                    // ActualSize in the last cluster is not parsed.
                                    if (totalBytesRead >= MFTFile.ActualSize)
                                        return true;
                                    // Example: ActualSize 262144 and 131072 bytes read give 50
                                    // percent, reported as 25, keeping this stage within 0 to 50.
                                    percent = (int)((totalBytesRead * 100) / MFTFile.ActualSize);
                                    if (percent > 0 && percent <= 100)
                                        _storageReaderInstance.RaisePercentageEvent(percent / 2);

                                    // GetMFTFile adds the slot index to the run's start offset
                                    // when it records where resident data lives, so each record
                                    // keeps its own disk position.
                                    status = GetMFTFile(currentOffsetToRead, index, ref dataBuffer, out node, currentOffsetToRead);

                                    // A record whose names have several distinct parents comes
                                    // back as an ArrayList of copies, one per parent, and each
                                    // copy is raised on its own.
                                    if (node is ArrayList)
                                    {
                                        foreach (object mftNode in (node as ArrayList))
                                        {
                                            if (_isStopScan)
                                            {
                                                break;
                                            }
                                            RaiseMFTEntry(status, mftNode);
                                        }
                                    }
                                    else
                                        RaiseMFTEntry(status, node);

                                    //jump to next entry
                                    index += Common.MFTRecordSize;
                                    totalBytesRead += Common.MFTRecordSize;
                                }
                                index = 0;
                            }
                        }
                    }
                }
                #endregion
            }
            return status;
        }
        #endregion

        #region - Formatted Scan -

        /// <summary>
        /// Recovers entries without trusting the table's own runs: ReadFormattedData parses every
        /// record-sized slot of the partition and collects carved raw candidates, ProcessRawFiles
        /// places the candidates no parsed record claimed, and the pending passes resolve folders
        /// before files. The VHD ranges are discarded at the end, and RawDataReader is told the
        /// first full sweep is complete even when a folder could not be created.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            _isStopScan = false;
            CreateCSVReports();
            bool success = false;
            Reset();
            success = CreateRootFolder();
            if (success)
            {
                success = CreateOrphanFolder();
                if (success)
                {
                    // The sweep runs first so every parsed record and carved candidate exists
                    // before placement; candidates claimed by a record's data run are removed
                    // while the sweep is still running.
                    success = ReadFormattedData();
                    success = ProcessRawFiles();
                    success = ProcessPendingMFTFolderEntries(null);
                    success = ProcessPendingMFTFileEntries(null);
                    OffsetsToIgnore_VHD = null;
                }
                RawDataReader.m_IsFirstSweepThroughVolumeComplete = true;
            }
            return success;
        }

        /// <summary>
        /// Places the carved files in per-extension folders below the raw-files folder. status
        /// starts false and becomes true only through CreateRawFilesDirectory, which runs for the
        /// first entry that has a file and a type id other than 3; entries met before that are
        /// skipped, and afterwards status stays true for the rest of the loop. The dictionary is
        /// then cleared and released; an exception is logged and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessRawFiles()
        {
            bool status = false;
            try
            {
                if (_RawFiles != null && _RawFiles.Count > 0)
                {
                    SysFile f_objFileFromRaw = null;
                    int intFileTypeID = 3;
                    foreach (KeyValuePair<int, SysFile> item in _RawFiles.Values)
                    {
                        f_objFileFromRaw = item.Value;
                        intFileTypeID = item.Key;

                        if (f_objFileFromRaw != null && intFileTypeID != 3)
                            if (!m_boolIsRawFilesNodeCreated)
                                status = CreateRawFilesDirectory();  //Create Folder Called Raw File
                        if (status)
                        {
                            // The extension folder is created only for the first file of its type;
                            // later files of that type go straight into it.
                            if (!RawDataReader.CheckIfFolderForExtensionIsCreated(intFileTypeID, ref _allFolders))
                            {
                                if (CreateExtensionFolder(intFileTypeID, f_objFileFromRaw.Name))   //Extension Directory
                                    AssignParentFolderToFile(intFileTypeID, f_objFileFromRaw); //Raw Data  belongs to Extension Directory
                            }
                            else
                                AssignParentFolderToFile(intFileTypeID, f_objFileFromRaw); //Raw Data  belongs to Extension Directory
                        }
                    }
                }
                if (_RawFiles != null)
                {
                    _RawFiles.Clear();
                    _RawFiles = null;
                }
                status = true;
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc);
            }
            return status;
        }

        /// <summary>
        /// Sweeps the partition from its start to one sector before its end in buffers of at most
        /// DefaultBufferSize bytes. Each buffer is cut into record-size slots: a slot starting at a
        /// known data-run offset is skipped, a slot that parses as an MFT record is raised, and any
        /// other slot is tested for a raw file signature. Raw candidates passing CheckDuplication
        /// that come back with index 21 from GenerateFileFromRawData are kept in _RawFiles by
        /// absolute offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadFormattedData()
        {
            bool status = false;
            long partitionEndOffset = _currentPartitionInfo.Offset + _currentPartitionInfo.TotalSpace - SectorSizeConstants.Sector;
            long PartitionStartOffset = _currentPartitionInfo.Offset;
            long currentOffsetInPartition = -1;
            int percentage = 0;
            int index = 0;
            int currentIndex = -1;
            byte[] byteDataBuffer = null;

            //Read entire partition file buffer by buffer:
            try
            {
                if (eUpdatePercent != null)
                    eUpdatePercent(percentage);
                while (PartitionStartOffset < partitionEndOffset)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    byteDataBuffer = null;
                    try
                    {
                        // The last read is shortened so it never crosses partitionEndOffset.
                        status = _storageReaderInstance.GetDataBufferFromDiskOffset(PartitionStartOffset, out byteDataBuffer, (int)Math.Min(Common.DefaultBufferSize, partitionEndOffset - PartitionStartOffset));
                        // An unreadable buffer is stepped over by a full default buffer and the
                        // sweep goes on instead of ending.
                        if (byteDataBuffer == null)
                        {
                            PartitionStartOffset += Common.DefaultBufferSize;
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerInstance.Error("Error in reading Dynamic Offset : " + ex.StackTrace);
                        PartitionStartOffset += Common.DefaultBufferSize;
                        continue;
                    }
                    currentOffsetInPartition = PartitionStartOffset;
                    if (status)
                    {
                        // Only whole records are parsed; a trailing part of the buffer shorter
                        // than a record is ignored.
                        for (int iter = 0; iter + Common.MFTRecordSize <= byteDataBuffer.Length; iter += Common.MFTRecordSize)
                        {
                            currentIndex = iter;
                            if (m_VHDInternalData != null && m_VHDInternalData.Count > 0)
                            {
                                if (m_VHDInternalData.Contains(PartitionStartOffset + iter))
                                {
                                    continue;
                                }
                            }
                            object f_objMFTFileEntry = null;
                            if (_isStopScan)
                            {
                                break;
                            }
                            // The slot's disk position is formed inside GetMFTFile from the
                            // buffer's start offset plus iter.
                            status = GetMFTFile(currentOffsetInPartition, iter, ref byteDataBuffer, out f_objMFTFileEntry, PartitionStartOffset);
                            index = 0;
                            if (f_objMFTFileEntry != null)
                            {
                                if (f_objMFTFileEntry is ArrayList)
                                {
                                    foreach (object mftNode in (f_objMFTFileEntry as ArrayList))
                                    {
                                        if (_isStopScan)
                                        {
                                            break;
                                        }
                                        RaiseMFTEntry(status, mftNode);
                                    }
                                }
                                else
                                    RaiseMFTEntry(status, f_objMFTFileEntry);
                            }
                            else
                            {
                                // The slot is copied so the signature check works on one
                                // record-sized array starting at index 0.
                                byte[] recordData = new byte[Common.MFTRecordSize];
                                Array.Copy(byteDataBuffer, iter, recordData, 0, Common.MFTRecordSize);

                                if (FileTypeSignatures.IsRawDataFound(ref recordData, out index))
                                {
                                    if (RawDataReader.CheckDuplication(PartitionStartOffset + iter))
                                    {
                                        SysFile f_objFileFromRaw = null;

                                        status = RawDataReader.GenerateFileFromRawData(_storageReaderInstance, CurrentPartitionInfo.BytesPerCluster, PartitionStartOffset + iter, out f_objFileFromRaw, ref index, ref m_VHDInternalData);

                                        // Only this index value returned by
                                        // GenerateFileFromRawData is kept; any other outcome of
                                        // the carve is dropped.
                                        if (index == 21)
                                        {
                                            if (status)
                                            {
                                                if (_RawFiles == null)
                                                    _RawFiles = new Dictionary<long, KeyValuePair<int, SysFile>>();
                                                // The first candidate found at an offset is kept;
                                                // later hits at the same offset are ignored.
                                                if (_RawFiles != null && !_RawFiles.ContainsKey(PartitionStartOffset + iter))
                                                    _RawFiles.Add(PartitionStartOffset + iter, new KeyValuePair<int, SysFile>(index, f_objFileFromRaw));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A read that returns a buffer but reports failure ends the sweep.
                        break;
                    }
                    // Advances by what was actually read, so a shortened last buffer does not push
                    // the position past the end.
                    PartitionStartOffset += byteDataBuffer.Length;
                    if (eUpdatePercent != null)
                    {
                        // Example: with partitionEndOffset at 1000 MB, a position of 500 MB gives
                        // 50, halved to 25; positions are absolute disk offsets, so a partition
                        // far into the disk starts above 0 percent.
                        percentage = (int)((PartitionStartOffset * 100.00) / partitionEndOffset);
                        percentage = percentage / 2;
                        if (percentage >= 0 && percentage <= 50)
                        {
                            eUpdatePercent(percentage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
            }
            return status;
        }
        #endregion

        #region - FAT32Reader specific -

        /// <summary>
        /// Reads a sector count from a boot record, as Int64 at offset 40 for NTFS and as Int32 at
        /// offset 32 for EXT3 and FAT32, and converts it to bytes; for example a count of 2048
        /// becomes 2048 times SectorSizeConstants.Sector. Any other file system type and a null
        /// buffer give 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private long ObtainTotalSizeFromRecord(ref byte[] dataBuffer, FileSystemType p_objSystemType)
        {
            long totalSize = 0;
            int iter = 0;
            if (dataBuffer != null)
            {
                if (p_objSystemType == FileSystemType.NTFS)
                {
                    iter = 40;
                    totalSize = BitConverter.ToInt64(dataBuffer, iter);
                }
                else if (p_objSystemType == FileSystemType.EXT3)
                {
                    iter = 32;
                    totalSize = BitConverter.ToInt32(dataBuffer, iter);
                }
                else if (p_objSystemType == FileSystemType.FAT32)
                {
                    iter = 32;
                    totalSize = BitConverter.ToInt32(dataBuffer, iter);
                }
                totalSize = totalSize * SectorSizeConstants.Sector;
            }
            return totalSize;
        }

        /// <summary>
        /// Walks 16-byte entries of a boot sector starting at byte 450 until a zero byte or the end
        /// of the sector. For each entry whose byte equals 7, while both boot signature bytes are
        /// present, it reads the Int32 values 4 and 8 bytes further on as start sector and sector
        /// count and records the start and end offsets in PartitionBounds. Example with base 0,
        /// start 2048, count 4096 and 512-byte sectors: 1048576 to 3145728. Returns true if any
        /// entry matched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckForBootSectors(ref byte[] p_byteBootSector, long p_longStartOffset, out long p_longEndOffset, ref Dictionary<long, long> PartitionBounds)
        {
            bool success = false;
            p_longEndOffset = 0;
            int startIndex = 0;
            startIndex = startIndex + 450;
            while (startIndex < SectorSizeConstants.Sector)
            {
                if (p_byteBootSector[startIndex] == 0)
                {
                    break;
                }
                if (p_byteBootSector[startIndex] == 7 && p_byteBootSector[SectorSizeConstants.BootSignature2] == 0xAA && p_byteBootSector[SectorSizeConstants.BootSignature1] == 0x55)
                {
                    int index = startIndex;
                    index = index + 4;
                    long sectorStartCount = BitConverter.ToInt32(p_byteBootSector, index);
                    p_longStartOffset = p_longStartOffset + sectorStartCount * SectorSizeConstants.Sector;
                    index = index + 4;
                    long sectorEndCount = BitConverter.ToInt32(p_byteBootSector, index);
                    p_longEndOffset = p_longStartOffset + sectorEndCount * SectorSizeConstants.Sector;
                    if (PartitionBounds == null)
                        PartitionBounds = new Dictionary<long, long>();
                    if (!PartitionBounds.ContainsKey(p_longStartOffset) || !PartitionBounds.ContainsValue(p_longEndOffset))
                        PartitionBounds.Add(p_longStartOffset, p_longEndOffset);
                    success = true;
                    p_longStartOffset = 0;
                    p_longEndOffset = 0;
                }
                startIndex += 16;
            }
            return success;
        }

        /// <summary>
        /// Compares bytes 3 to 6 with fixed values and checks both boot signature positions; the
        /// buffer must reach past those positions or the indexing throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsNTFSSignatureFound(ref byte[] dataBuffer)
        {
            bool success = false;
            if (dataBuffer[3] == 78 && dataBuffer[4] == 84 && dataBuffer[5] == 70 && dataBuffer[6] == 83 && dataBuffer[SectorSizeConstants.BootSignature1] == 85 && dataBuffer[SectorSizeConstants.BootSignature2] == 170)
                success = true;
            return success;
        }

        /// <summary>
        /// Compares bytes 3 to 7 with fixed values; unlike the NTFS check, the boot signature is
        /// not tested.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsexFATSignatureFound(ref byte[] dataBuffer)
        {
            bool success = false;
            if (dataBuffer[3] == 69 && dataBuffer[4] == 88 && dataBuffer[5] == 70 && dataBuffer[6] == 65 && dataBuffer[7] == 84)
                success = true;
            return success;
        }

        /// <summary>
        /// Compares bytes 82 to 86 with fixed values; the buffer needs at least 87 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsFAT32SignatureFound(ref byte[] dataBuffer)
        {
            bool success = false;
            if (dataBuffer[82] == 70 && dataBuffer[83] == 65 && dataBuffer[84] == 84 && dataBuffer[85] == 51 && dataBuffer[86] == 50)
                success = true;
            return success;
        }

        /// <summary>
        /// Compares bytes 54 to 58 with fixed values; the buffer needs at least 59 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsFAT16SignatureFound(ref byte[] dataBuffer)
        {
            bool success = false;
            if (dataBuffer[54] == 70 && dataBuffer[55] == 65 && dataBuffer[56] == 84 && dataBuffer[57] == 49 && dataBuffer[58] == 54)
                success = true;
            return success;
        }

        /// <summary>
        /// Checks the two boot signature bytes; a null buffer or one shorter than a sector returns
        /// false instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsBootSignatureFound(ref byte[] dataBuffer)
        {
            bool success = false;
            if (dataBuffer != null && dataBuffer.Length >= SectorSizeConstants.Sector)
            {
                if (dataBuffer[SectorSizeConstants.BootSignature2] == 0xAA && dataBuffer[SectorSizeConstants.BootSignature1] == 0x55)
                    success = true;
            }
            return success;
        }

        /// <summary>
        /// Copies every partition bound into OffsetsToIgnore_VHD, widened by IOUnits.MegaByte on
        /// each side; for example 1048576 to 3145728 becomes 0 to 4194304 when a megabyte is
        /// 1048576 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterVHDRegion(long p_longStartOffset, long p_longEndOffset, Dictionary<long, long> PartitionBounds)
        {
            if (OffsetsToIgnore_VHD == null)
                OffsetsToIgnore_VHD = new List<KeyValuePair<long, long>>();
            foreach (KeyValuePair<long, long> item in PartitionBounds)
            {
                OffsetsToIgnore_VHD.Add(new KeyValuePair<long, long>(item.Key - IOUnits.MegaByte, item.Value + IOUnits.MegaByte));
            }
        }
        
        /// <summary>
        /// True when offset lies inside any registered range, both ends included; false when no
        /// ranges are registered. All ranges are checked even after a hit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSectorBelongingToVHD(long offset)
        {
            bool result = false;
            if (OffsetsToIgnore_VHD != null)
            {
                foreach (var item in OffsetsToIgnore_VHD)
                {
                    if (offset >= item.Key && offset <= item.Value)
                    {
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses a single record at a given disk offset. The result is true whenever the read
        /// succeeded, whether or not the bytes start like a record, so callers must look at
        /// fileNode: it stays null for a non-record and can be an ArrayList for a record with
        /// several parents. Exceptions are logged and return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ProcessStrayFiles(long p_longFileOffset, out object fileNode)
        {
            bool status = false;
            fileNode = null;
            byte[] dataBuffer = null;
            try
            {
                status = _storageReaderInstance.GetDataBufferFromDiskOffset(p_longFileOffset, out dataBuffer, Common.MFTRecordSize);
                if (status)
                {
                    status = IsNtfsFile(ref dataBuffer);
                    if (status)
                        GetMFTFile(p_longFileOffset, 0, ref dataBuffer, out fileNode, 0);
                    status = true;
                }
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Tells whether a parsed entry is the table's own file by comparing its name with
        /// Common.MFTFileName; folders, copies lists and other objects give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool CheckForMFTOffset(object mftEntry)
        {
            bool status = false;
            try
            {
                if (mftEntry is SysFile)
                    if ((mftEntry as SysFile).Name == Common.MFTFileName)
                    {
                        status = true;
                    }
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Runs a formatted scan from a known MFT offset, replacing the value taken from the boot
        /// sector.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void StartScan(long offset)
        {
            MFTStartOffset = offset;
            FormattedScan(null);
        }
        #endregion

        #region - MFTReader Specific Specific -

        /// <summary>
        /// Checks five fixed bytes at the start of the buffer, one more than
        /// IsMFTFileIdentifierFound, and always at index 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsNtfsFile(ref byte[] p_byteBuffer)
        {
            bool success = false;
            int index = 0;
            if (p_byteBuffer[index] == 0x46 && p_byteBuffer[index + 1] == 0x49 && p_byteBuffer[index + 2] == 0x4c && p_byteBuffer[index + 3] == 0x45 && p_byteBuffer[index + 4] == 0x30)
            {
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Finds a file by parent bucket and node number, returning null when the bucket is null or
        /// lacks that number. The parent node number must be a key of _allFolders, since the
        /// dictionary indexer throws otherwise.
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
        /// Returns every object in the folder's bucket, which includes the folder itself under its
        /// own key, after passing each file to the storage reader's
        /// FileSystemReader_eFileFoundEvent. Returns null when the index is empty or the bucket has
        /// no values; an unknown folder node number throws from the indexer. StopScan can cut the
        /// file loop short, and the flag is cleared again on exit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            _isStopScan = false;
            object[] p_objObject = null;
            if (_isStopScan)
                return p_objObject;
            if (_allFolders != null && _allFolders.Count > 0)
            {
                Dictionary<long, object> currentDir = _allFolders[p_objFolderID.FolderNodeNumber];
                foreach (object items in currentDir.Values)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    if (items is SysFile)
                        _storageReaderInstance.FileSystemReader_eFileFoundEvent(items as SysFile);
                }
                if (currentDir != null && currentDir.Values != null && currentDir.Values.Count > 0)
                    p_objObject = currentDir.Values.ToArray();
            }
            _isStopScan = false;
            return p_objObject;
        }

        /// <summary>
        /// Removes a file from its parent bucket only; its number stays in _allFiles and its path
        /// in RegisteredPath, so a later entry with the same path is still rejected. The parent
        /// node number must be a key of _allFolders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Remove(FileID fileID)
        {
            bool status = false;
            if (_allFolders[fileID.ParentFolderID.FolderNodeNumber] != null && _allFolders[fileID.ParentFolderID.FolderNodeNumber].ContainsKey(fileID.FileNodeNumber))
            {
                _allFolders[fileID.ParentFolderID.FolderNodeNumber].Remove(fileID.FileNodeNumber);
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Fills geometry, label and reader id from the stored boot sector. Example: 512 bytes per
        /// sector at offset 11 and 8 sectors per cluster at offset 13 give 4096 bytes per cluster;
        /// this product must exist before GetNTFSPartitionLabel, which uses it to locate the MFT
        /// and also sets MFTStartOffset. The serial at offset 72 becomes upper-case hex padded to
        /// eight digits, so 0x00A1B2C3 gives 00A1B2C3.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool status = false;

            int index = 0;
            byte[] dataBuffer = currentPartitionInfo.BootSector;
            index += 11;
            currentPartitionInfo.BytesPerSectors = BitConverter.ToUInt16(dataBuffer, index);
            index += 2;
            currentPartitionInfo.SectorsPerCluster = dataBuffer[index];
            index++;
            currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;
            currentPartitionInfo.PartitionLabel = GetNTFSPartitionLabel(dataBuffer, ref currentPartitionInfo);// Read Partition label from the MFT File entry.
            currentPartitionInfo.PartitionLabel = currentPartitionInfo.PartitionLabel.Trim();
            string volumeSerialNumber = BitConverter.ToUInt32(dataBuffer, 72).ToString("X");
            if (volumeSerialNumber.Length != 8)
            {
                int append = 8 - volumeSerialNumber.Length;
                for (int iter = 0; iter < append; iter++)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    volumeSerialNumber = "0" + volumeSerialNumber;
                }
            }
            currentPartitionInfo.PartitionID.ReaderId = volumeSerialNumber;
            _currentPartitionInfo = currentPartitionInfo;
            return status;
        }

        /// <summary>
        /// Same parsing as the other overload, except that the stored partition info is replaced
        /// before the serial is written and the padding loop does not check the stop flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo, Dictionary<string, Dictionary<string, string>> partitionDetails)
        {
            bool status = false;

            byte[] dataBuffer = currentPartitionInfo.BootSector;
            int index = 0;
            index += 11;
            currentPartitionInfo.BytesPerSectors = BitConverter.ToUInt16(dataBuffer, index);
            index += 2;
            currentPartitionInfo.SectorsPerCluster = dataBuffer[index];
            index++;
            currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors * currentPartitionInfo.SectorsPerCluster;
            currentPartitionInfo.PartitionLabel = GetNTFSPartitionLabel(dataBuffer, ref currentPartitionInfo);// Read Partition label from the MFT File entry.
            currentPartitionInfo.PartitionLabel = currentPartitionInfo.PartitionLabel.Trim();
            _currentPartitionInfo = currentPartitionInfo;

            string volumeSerialNumber = BitConverter.ToUInt32(dataBuffer, 72).ToString("X");
            if (volumeSerialNumber.Length != 8)
            {
                int append = 8 - volumeSerialNumber.Length;
                for (int iter = 0; iter < append; iter++)
                {
                    volumeSerialNumber = "0" + volumeSerialNumber;
                }
            }
            currentPartitionInfo.PartitionID.ReaderId = volumeSerialNumber;
            return status;
        }

        /// <summary>
        /// Parses one MFT record at startIndex in dataBuffer into a SysFolder or SysFile and
        /// returns whether it is usable. It checks the record identifier, builds the node from the
        /// record flags, then walks the attributes by their lengths, passing standard information,
        /// file name and data attributes to their readers. Exceptions are logged and leave status
        /// as it was at the throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetMFTFile(long currentMFTRecordDiskOffset, int startIndex, ref byte[] dataBuffer, out object mftNode, long BufferStartOffset)
        {
            bool status = false;
            bool isFileNameAttribute = false;
            bool isStandardInformationAttribute = false;
            bool isDataAttributePresent = false;
            int localStartIndex = startIndex;
            int currentMFTIndex = 0;
            int dataAttributeCounter = 0;
            mftNode = null;
            List<long> parentRecordNumbersToCurrentMFTRecord = null;
            try
            {
                status = IsMFTFileIdentifierFound(startIndex, ref dataBuffer);
                if (status)
                {
                    uint MFTAttribute = 0;
                    uint attributeLength = 0;
                    int attributeStartIndex = 0;
                    bool IsBaseRecord = false;
                    // Restores the last two bytes of the record's first 512-byte sector from the
                    // update sequence array, whose offset is stored at position 4, so the
                    // attribute walk reads the real bytes there; the buffer is changed in place.
                    ushort headerSize = BitConverter.ToUInt16(dataBuffer, localStartIndex + 4);
                    dataBuffer[localStartIndex + 510] = dataBuffer[localStartIndex + headerSize + 2];
                    dataBuffer[localStartIndex + 511] = dataBuffer[localStartIndex + headerSize + 3];
                    // Record number at offset 44, read as Int32; it becomes the node number of the
                    // entry.
                    int MFTRecordNumber = BitConverter.ToInt32(dataBuffer, localStartIndex + 44);
                    // Offset 20 holds the first attribute's offset and offset 22 the record flags.
                    startIndex += 20;
                    ushort mftAttributeOffset = BitConverter.ToUInt16(dataBuffer, startIndex);
                    startIndex += 2;
                    short mftRecordFlag = BitConverter.ToInt16(dataBuffer, startIndex);

                    startIndex = localStartIndex + mftAttributeOffset;
                    currentMFTIndex = currentMFTIndex + mftAttributeOffset;
                    // IsBaseRecord receives true exactly when a SysFolder was created, and the
                    // attribute readers use it to pick the node type.
                    status = InitializeMFTObject(ref mftNode, mftRecordFlag, ref IsBaseRecord, MFTRecordNumber);

                    long totalLength = -1;

                    #region - Read all MFT attributes -
                    // The walk ends when a reader fails, the position passes the record end, or a
                    // stop is requested.
                    while (status && (startIndex) <= localStartIndex + Common.MFTRecordSize && !_isStopScan)
                    {
                        attributeStartIndex = startIndex;

                        MFTAttribute = BitConverter.ToUInt32(dataBuffer, startIndex);
                        startIndex += 4;
                        attributeLength = BitConverter.ToUInt32(dataBuffer, startIndex);
                        startIndex += 4;
                        // A zero length would never advance and a length past the record end would
                        // read the next record's bytes, so both end the walk.
                        if (attributeLength == 0 || attributeStartIndex + attributeLength > (long)localStartIndex + Common.MFTRecordSize)
                        {
                            break;
                        }
                        #region - Standard Information -
                        if (MFTAttribute == 0x10)
                        {
                            isStandardInformationAttribute = true;
                            status = ReadAttributeStandardInformation(startIndex, ref dataBuffer, attributeStartIndex, ref mftNode, IsBaseRecord);
                        }
                        #endregion
                        #region - File Name -
                        else if (MFTAttribute == 0x30)
                        {
                            isFileNameAttribute = true;
                            // totalLength receives the parent record number of this name, and each
                            // distinct parent is collected for the copies made below.
                            status = ReadAttributeFileName(startIndex, ref dataBuffer, attributeStartIndex, ref mftNode, IsBaseRecord, out totalLength);
                            if (parentRecordNumbersToCurrentMFTRecord == null)
                                parentRecordNumbersToCurrentMFTRecord = new List<long>();
                            if (!parentRecordNumbersToCurrentMFTRecord.Contains(totalLength))
                                parentRecordNumbersToCurrentMFTRecord.Add(totalLength);
                        }
                        #endregion
                        #region - Data -
                        else if (MFTAttribute == 0x80)
                        {
                            dataAttributeCounter++;
                            isDataAttributePresent = true;
                            // The record's disk offset, this attribute's offset inside the record
                            // and the record start in the buffer are all passed so resident data
                            // can be located later.
                            status = ReadAttributeData(currentMFTRecordDiskOffset, currentMFTIndex, startIndex, ref dataBuffer, attributeStartIndex, IsBaseRecord, ref mftNode, dataAttributeCounter, localStartIndex);
                        }
                        #endregion
                        #region - Unknown Attribute Found ( Not Defined Microsoft ) -
                        else if (!IsValidAttributeIdentifier(MFTAttribute))
                        {
                            // An unrecognized type code, such as the end-of-attributes marker,
                            // ends the walk here if the length check above did not.
                            break;
                        }
                        #endregion

                        // The next attribute starts at this attribute's start plus its length,
                        // however far the reader moved startIndex.
                        startIndex = attributeStartIndex;

                        startIndex += (int)attributeLength;
                        currentMFTIndex += (int)attributeLength;
                    }
                    #endregion

                    // A record without a long name falls back to its short name; with neither it
                    // is reported as unusable.
                    if (IsBaseRecord)
                    {
                        if (string.IsNullOrEmpty((mftNode as SysFolder).Name))
                        {
                            if (string.IsNullOrEmpty((mftNode as SysFolder).ShortName))
                            {
                                status = false;
                            }
                            else
                            {
                                (mftNode as SysFolder).Name = (mftNode as SysFolder).ShortName;
                            }
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty((mftNode as SysFile).Name))
                        {
                            if (string.IsNullOrEmpty((mftNode as SysFile).ShortName))
                            {
                                status = false;
                            }
                            else
                            {
                                (mftNode as SysFile).Name = (mftNode as SysFile).ShortName;
                            }
                        }
                    }
                }

                // A record with none of the three parsed attributes is rejected even though its
                // identifier matched.
                if (!isStandardInformationAttribute && !isFileNameAttribute && !isDataAttributePresent)
                    status = false;

                // Example: a file with names under parents 5 and 40 yields an ArrayList of two
                // copies, one under each parent; callers raise each copy separately.
                if (parentRecordNumbersToCurrentMFTRecord != null && parentRecordNumbersToCurrentMFTRecord.Count > 1)
                {
                    mftNode = CreateMultipleCopiesOfCurrentMFTRecord(parentRecordNumbersToCurrentMFTRecord, mftNode);
                }
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc.Message);
                LoggerInstance.Error(exc.StackTrace);
            }
            return status;
        }
        #endregion

        #region - Enumerations -

        #region - NTFS Specific -
        /// <summary>
        /// Checks four fixed bytes at startIndex; the length test guards only the first four bytes
        /// of the buffer, so callers keep startIndex plus 4 within it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsMFTFileIdentifierFound(int startIndex, ref byte[] dataBuffer)
        {
            bool status = false;
            if (dataBuffer != null && dataBuffer.Length >= 4)
            {
                if (dataBuffer[startIndex] == 0x46 && dataBuffer[startIndex + 1] == 0x49 && dataBuffer[startIndex + 2] == 0x4c && dataBuffer[startIndex + 3] == 0x45)
                    status = true;
            }
            return status;
        }
        #endregion

        #region - First-Mehtod -

        /// <summary>
        /// Resolves parked folders after the record pass. It takes one folder and, while its parent
        /// is itself pending, parks the folder again and climbs to the parent, so the topmost
        /// pending ancestor is added first and its children find it on later rounds. A folder whose
        /// parent is still unknown is reported as an orphan and moved under -1. Progress runs from
        /// 50 to 75: 100 of 200 rounds gives 50 + 12 = 62.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessPendingMFTFolderEntries(SysFolder currentFolder)
        {
            bool status = true;
            bool exist = false;
            int progressCount = 0;
            int TotalCount = 0;
            int percentageValue = 0;
            // Folder numbers climbed through in the current walk; cleared whenever a new walk
            // starts from a fresh pending key.
            HashSet<long> walkedFolders = new HashSet<long>();

            if (_allPendingFolders != null)
                TotalCount = _allPendingFolders.Count;

            if (_allPendingFolders != null && _allPendingFolders.Count > 0)
                _storageReaderInstance.RaisePercentageEvent(50);

            while (_allPendingFolders != null && _allPendingFolders.Count > 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                progressCount++;

                if (!(progressCount > TotalCount))
                {
                    // progressCount counts loop rounds, climbs included, so the value is reported
                    // only while it stays within TotalCount.
                    percentageValue = 50 + (int)((progressCount * 100 / TotalCount) / 4.0);
                    _storageReaderInstance.RaisePercentageEvent(percentageValue);
                }
                exist = false;
                if (currentFolder == null)
                {
                    long LastKey = _allPendingFolders.Keys.ElementAt(_allPendingFolders.Keys.Count - 1);
                    currentFolder = _allPendingFolders[LastKey];
                    status = _allPendingFolders.Remove(currentFolder.FolderID.FolderNodeNumber);
                    walkedFolders.Clear();
                }

                #region - Add Folder to Empty Dictionary -
                try
                {
                    if (currentFolder != null)
                    {
                        //A parent already walked through on this way up closes a loop: the folder is then an orphan
                        if (IsParentPending(_allPendingFolders, currentFolder) && !walkedFolders.Contains(currentFolder.ParentFolderID))
                        {
                            walkedFolders.Add(currentFolder.FolderID.FolderNodeNumber);
                            _allPendingFolders.Add(currentFolder.FolderID.FolderNodeNumber, currentFolder);
                            // The parent is taken out of the pending set and handled on the next
                            // round without fetching a new key.
                            long parentFolderId = currentFolder.ParentFolderID;
                            currentFolder = _allPendingFolders[parentFolderId];
                            status = _allPendingFolders.Remove(currentFolder.FolderID.FolderNodeNumber);
                            continue;
                        }
                        else
                        {
                            // Folder and parent both registered already: the entry is in place and
                            // is dropped.
                            if (_allFolders.ContainsKey(currentFolder.FolderID.FolderNodeNumber) && _allFolders.ContainsKey(currentFolder.ParentFolderID))
                            {
                                currentFolder = null;
                                continue;
                            }
                            if (!IsParentAlreadyFoundIn(_allFolders, currentFolder))
                            {
                                if (ConfigurationSettings.IsReportGeneratedForOrphans)
                                {
                                    _csvWriter[7].AddRow(currentFolder);
                                }
                                // Parent never found: the folder is attached to the orphan folder
                                // at -1.
                                currentFolder.ParentFolderID = -1;
                            }
                            else
                                exist = true;
                        }
                        // A false result means the computed path already exists, and the folder is
                        // dropped without an event.
                        if (!AddFolder(currentFolder, ref _allFolders))
                        {
                            currentFolder = null;
                            continue;
                        }

                        if (eFolderFoundEvent != null)
                        {
                            eFolderFoundEvent(currentFolder);
                            Logging(currentFolder);
                        }
                    }
                    if (ConfigurationSettings.IsCSVReportGeneratedForNTFS)
                    {
                        if (exist)
                        {
                            _csvWriter[2].AddRow(currentFolder);
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // Errors are logged with the folder details and the loop continues with the
                    // next pending folder.
                    LoggerInstance.Error(Ex);
                    if (currentFolder != null)
                    {
                        LoggerInstance.Error("Remaining Count : " + _allPendingFolders.Count);
                        LoggerInstance.Error("FolderNodeNumber : " + currentFolder.FolderID.FolderNodeNumber, Ex);
                        LoggerInstance.Error("ParentFolderID : " + currentFolder.ParentFolderID, Ex);
                        LoggerInstance.Error(currentFolder, Ex);
                    }
                }
                currentFolder = null;
                #endregion
            }
            return status;
        }

        /// <summary>
        /// Resolves parked files after the folders. A file whose parent is now registered is added
        /// under it; otherwise it is reported as an orphan and added under -1, unless its number
        /// and parent are both registered already. Files never climb, since nothing waits on them.
        /// Progress runs from 75 to 100 and is raised only when it increases.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessPendingMFTFileEntries(SysFile currentFile)
        {
            bool status = true;
            bool exist = false;
            int loopCount = 0;
            int TotalCount = 0;
            int percentageValue = 0;
            int percentageValueTemp = 0; ;

            if (_allPendingFiles != null)
                TotalCount = _allPendingFiles.Count;

            if (_allPendingFiles != null && _allPendingFiles.Count > 0)
                _storageReaderInstance.RaisePercentageEvent(75);

            while (_allPendingFiles != null && _allPendingFiles.Count > 0)
            {
                if (_isStopScan)
                {
                    break;
                }

                loopCount++;
                if (!(loopCount> TotalCount))
                {
                    // Example: 300 of 400 files gives 75 + (75 / 4.0) = 93 after truncation.
                    percentageValue = 75 + (int)((loopCount * 100 / TotalCount) / 4.0);
                    if (percentageValue > percentageValueTemp)
                    {
                        percentageValueTemp = percentageValue;
                        _storageReaderInstance.RaisePercentageEvent(percentageValueTemp);
                    }
                }
                exist = false;
                if (currentFile == null)
                {
                    long LastKey = _allPendingFiles.Keys.ElementAt(_allPendingFiles.Keys.Count - 1);
                    currentFile = _allPendingFiles[LastKey];
                    status = _allPendingFiles.Remove(currentFile.FileID.FileNodeNumber);
                }

                if (currentFile != null)
                {
                    if (IsParentAlreadyFoundIn(_allFolders, currentFile))
                    {
                        if (!AddFile(currentFile, ref _allFiles))
                        {
                            currentFile = null;
                            continue;
                        }
                        if (eFileFoundEvent != null)
                        {
                            eFileFoundEvent(currentFile);
                            Logging(currentFile);
                        }
                        exist = true;
                    }
                    else
                    {
                        if (_allFiles.Contains(currentFile.FileID.FileNodeNumber) && _allFolders.ContainsKey(currentFile.FileID.ParentFolderID.FolderNodeNumber))
                        {
                            currentFile = null;
                            continue;
                        }
                        if (ConfigurationSettings.IsReportGeneratedForOrphans)
                        {
                            _csvWriter[7].AddRow(currentFile);
                        }
                        // Changing the parent number here makes AddFile put the file into the
                        // orphan folder's bucket.
                        currentFile.FileID.ParentFolderID.FolderNodeNumber = -1;
                        if (!AddFile(currentFile, ref _allFiles))
                        {
                            currentFile = null;
                            continue;
                        }
                        if (eFileFoundEvent != null)
                        {
                            eFileFoundEvent(currentFile);
                            Logging(currentFile);
                        }
                    }

                    if (ConfigurationSettings.IsCSVReportGeneratedForNTFS)
                    {
                        if (exist)
                        {
                            _csvWriter[1].AddRow(currentFile);
                        }
                    }
                }
                currentFile = null;
            }
            return status;
        }
        #endregion

        #region - MFT Record Objects -

        /// <summary>
        /// Creates the node for a record from its flags: value 1 set means in use, value 2 set
        /// means folder. Example: flags 3 give a live folder, flags 0 a deleted file. The parent
        /// stays -1 until a file name attribute supplies it, and the node number is the record
        /// number. Always returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool InitializeMFTObject(ref object mftNode, short mftRecordFlag, ref bool isDirectory, int mftRecordNumber)
        {
            bool status = true;
            bool isInUse = (mftRecordFlag & 1) == 1;
            if ((mftRecordFlag & 2) == 2)
            {
                isDirectory = true;
                SysFolder folder = new SysFolder();
                folder.FolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), mftRecordNumber.ToString());
                folder.FolderID.FolderNodeNumber = mftRecordNumber;
                folder.ParentFolderID = -1;
                folder.Deleted = !isInUse;
                mftNode = folder;
            }
            else
            {
                isDirectory = false;
                SysFile file = new SysFile();
                file.FileID = new FileID();
                file.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), mftRecordNumber.ToString());
                file.FileID.FileNodeNumber = mftRecordNumber;
                file.FileID.ParentFolderID.FolderNodeNumber = -1;
                file.Deleted = !isInUse;
                mftNode = file;
            }
            return status;
        }

        /// <summary>
        /// Raises a parsed entry only when parsing succeeded: folders always pass the visibility
        /// check, files only without the system bit. A folder named with a single dot, in any
        /// letter case, is not raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseMFTEntry(bool status, object mftNode)
        {
            if (status)
            {
                if (mftNode is SysFolder)
                    status = true;
                else
                    status = IsMFTEntryShown(mftNode);
            }
            if (status && mftNode is SysFile)
            {
                RaiseFileFoundEvent(mftNode as SysFile);
            }
            else if (status && mftNode is SysFolder)
            {
                if (string.Compare((mftNode as SysFolder).Name, ".", true) != 0)
                    RaiseFolderFoundEvent(mftNode as SysFolder);
            }
        }

        /// <summary>
        /// Example: Attributes 0x20 is shown, while 0x26 is hidden because 0x26 &amp; 4 is 4. Any
        /// other object type is never shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsMFTEntryShown(object mftNode)
        {
            bool isShown = false;
            //Entries carrying the system attribute are hidden
            if (mftNode is SysFile)
            {
                if (((mftNode as SysFile).Attributes & 4) != 4)
                    isShown = true;
            }
            else if (mftNode is SysFolder)
            {
                if (((mftNode as SysFolder).Attributes & 4) != 4)
                    isShown = true;
            }
            return isShown;
        }

        /// <summary>
        /// Builds one clone per collected parent number and sets that parent on it; the original
        /// node is not part of the result, and a stop request can return fewer copies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object CreateMultipleCopiesOfCurrentMFTRecord(List<long> parentRecordNumbersToCurrentMFTRecord, object mftNode)
        {
            ArrayList copies = new ArrayList();
            for (int iter = 0; iter < parentRecordNumbersToCurrentMFTRecord.Count; iter++)
            {
                if (_isStopScan)
                {
                    break;
                }
                if (mftNode is SysFile)
                {
                    SysFile fileCopy = (mftNode as SysFile).Clone() as SysFile;
                    fileCopy.FileID.ParentFolderID.FolderNodeNumber = parentRecordNumbersToCurrentMFTRecord[iter];
                    copies.Add(fileCopy);
                }
                else if (mftNode is SysFolder)
                {
                    SysFolder folderCopy = (mftNode as SysFolder).Clone() as SysFolder;
                    folderCopy.ParentFolderID = parentRecordNumbersToCurrentMFTRecord[iter];
                    copies.Add(folderCopy);
                }
            }
            return copies;
        }

        /// <summary>
        /// Reads the MFT's cluster number at boot sector offset 48 and multiplies it by
        /// BytesPerCluster; adding the partition offset gives MFTStartOffset, set here as a side
        /// effect. It then reads one record from the table and takes the label from it. Example:
        /// cluster 786432, 4096-byte clusters and offset 1048576 give MFTStartOffset 3221225472 +
        /// 1048576 = 3222274048.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetNTFSPartitionLabel(byte[] dataBuffer, ref PartitionInfo currentPartitionInfo)
        {
            string partitionLabel = string.Empty;
            int index = 0;
            index += 48;
            if (index + 8 < dataBuffer.Length)
            {
                int recordSize = Common.MFTRecordSize;
                long mftOffset = BitConverter.ToInt64(dataBuffer, index) * currentPartitionInfo.BytesPerCluster;
                MFTStartOffset = mftOffset + currentPartitionInfo.Offset;
                //The volume information is held in MFT record 3
                mftOffset += currentPartitionInfo.Offset + 3072;
                _storageReaderInstance.GetDataBufferFromDiskOffset(mftOffset, out dataBuffer, recordSize);
                return GetPartitionLabelFromMFTRecord(dataBuffer);
            }
            else
            {
                return partitionLabel;
            }
        }

        /// <summary>
        /// Walks the attributes of a record, starting at the offset stored at position 20, until
        /// type 0x60, a zero type or a length that would leave the record. For a resident 0x60
        /// attribute it decodes contentLength bytes at contentOffset as UTF-16, falling back to
        /// Common.DefaultPartitionLabel when that gives an empty string; a non-resident one leaves
        /// the label empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetPartitionLabelFromMFTRecord(byte[] mftFileEntry)
        {
            string partitionLabel = string.Empty;
            int index = 20;
            uint attributeLength = 0;
            index = BitConverter.ToUInt16(mftFileEntry, index);
            if (index > mftFileEntry.Length - 4)
                return partitionLabel;
            uint attributeType = BitConverter.ToUInt32(mftFileEntry, index);
            index += 4;
            while (index < mftFileEntry.Length)
            {
                if (_isStopScan)
                {
                    break;
                }
                if (attributeType == 0)
                {
                    break;
                }
                if (attributeType == 0x60)
                {
                    attributeLength = BitConverter.ToUInt32(mftFileEntry, index);
                    index += 4;
                    if (mftFileEntry[index] == 0)
                    {
                        // index is 8 bytes past the attribute start here, after the type and
                        // length fields.
                        int attributeStartIndex = index - 8;
                        index += 8;
                        uint contentLength = BitConverter.ToUInt32(mftFileEntry, index);
                        index += 4;
                        uint contentOffset = BitConverter.ToUInt32(mftFileEntry, index);
                        index += 4;
                        if (attributeStartIndex + contentOffset + contentLength <= mftFileEntry.Length)
                            partitionLabel = Encoding.Unicode.GetString(mftFileEntry, (int)(attributeStartIndex + contentOffset), (int)contentLength);
                        if (string.IsNullOrEmpty(partitionLabel))
                            partitionLabel = Common.DefaultPartitionLabel;
                    }
                    index += (int)attributeLength;
                    break;
                }
                // index sits just after the type field, so the length is read here, index steps
                // back 4 to the attribute start, and then jumps by the length.
                attributeLength = BitConverter.ToUInt32(mftFileEntry, index);
                index -= 4;
                if (attributeLength == 0 || index + attributeLength > (long)mftFileEntry.Length - 4)
                {
                    break;
                }
                index += (int)attributeLength;
                attributeType = BitConverter.ToUInt32(mftFileEntry, index);
                index += 4;
            }
            return partitionLabel;
        }
        #endregion

        #region - Reading MFT File Entry Attributes -

        /// <summary>
        /// Reads a resident file name attribute into the node: parent record number, name and name
        /// kind. A non-resident attribute returns false with parent -1. The name and parent are
        /// stored either way, but true is returned only when the directory flag in the content
        /// agrees with the node type, so a mismatch ends GetMFTFile's attribute walk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadAttributeFileName(int startIndex, ref byte[] dataBuffer, int attributeStartIndex, ref object mftNode, bool isDirectory, out long parentMFTRecordNumber)
        {
            bool status = false;
            parentMFTRecordNumber = -1;

            /*First byte: flag for resident / non resident (if 0 = resident)*/
            if (dataBuffer[startIndex] == 0)
            {
                /*Offset 20 from the 0x30 header start = offset to attribute content*/
                startIndex = attributeStartIndex + 20;
                ushort attributeContentOffset = BitConverter.ToUInt16(dataBuffer, startIndex);
                startIndex += 4;
                /*Contains parent MFT record number*/
                parentMFTRecordNumber = BitConverter.ToUInt32(dataBuffer, startIndex);

                /*Content begins after content offset*/
                startIndex = attributeStartIndex + attributeContentOffset;
                /*Offset 56 from the 0x30 content start = directory flag*/
                startIndex += 56;
                uint directoryFlag = BitConverter.ToUInt32(dataBuffer, startIndex);
                bool isDirectoryFlag = (directoryFlag & 268435456) == 268435456;
                if (isDirectoryFlag != isDirectory)
                    status = false;
                /*Offset 64 from the 0x30 content start = file name length, the name follows*/
                startIndex = attributeStartIndex + attributeContentOffset + 64;
                // Length is counted in characters; the UTF-16 name is twice as many bytes and
                // starts at content offset 66, so a length of 8 reads 16 bytes.
                byte fileNameLength = dataBuffer[startIndex];
                startIndex += 2;
                bool isShortName = false;
                // Value 2 here marks the name as a short name, kept apart so GetMFTFile can fall
                // back to it when no long name exists.
                if (dataBuffer[attributeStartIndex + attributeContentOffset + 65] == 2)
                    isShortName = true;
                else
                    isShortName = false;
                string fileName = Encoding.Unicode.GetString(dataBuffer, startIndex, fileNameLength * 2);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = NoName + (++_noNameFileNameIter);
                }
                if (isDirectory)
                {
                    (mftNode as SysFolder).ParentFolderID = parentMFTRecordNumber;
                    if (isShortName)
                        (mftNode as SysFolder).ShortName = fileName;
                    else
                        (mftNode as SysFolder).Name = fileName;
                }
                else if (!isDirectory)
                {
                    (mftNode as SysFile).FileID.ParentFolderID.FolderNodeNumber = parentMFTRecordNumber;
                    if (isShortName)
                        (mftNode as SysFile).ShortName = fileName;
                    else
                        (mftNode as SysFile).Name = fileName;
                }

                status = isDirectoryFlag == isDirectory;
            }
            return status;
        }

        /// <summary>
        /// Reads creation, modification and access times and the attribute flags from a resident
        /// standard information attribute. The times are FILETIME values turned into local DateTime
        /// by DateTime.FromFileTime, and the eight bytes between modification and access are
        /// skipped. A non-resident attribute returns false and leaves the node unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadAttributeStandardInformation(int startIndex, ref byte[] dataBuffer, int attributeStartIndex, ref object mftNode, bool isDirectory)
        {
            bool status = false;
            int attributes = 128; //Default attribute of NORMAL
            /*First byte: flag for resident / non resident (if 0 = resident)*/
            if (dataBuffer[startIndex] == 0)
            {
                /*Content begins 24 bytes after the 0x10 header start*/
                startIndex = attributeStartIndex + 24;
                long creationTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;
                long lastModifiedTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;
                startIndex += 8;
                long lastAccessTime = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;

                // Attribute flags, later tested by IsMFTEntryShown for the system bit.
                attributes = BitConverter.ToInt32(dataBuffer, startIndex);

                DateTime CreatedOn = DateTime.FromFileTime(creationTime);
                DateTime ModifiedOn = DateTime.FromFileTime(lastModifiedTime);
                DateTime AccessedOn = DateTime.FromFileTime(lastAccessTime);

                if (!isDirectory)
                {
                    (mftNode as SysFile).Modified = ModifiedOn;
                    (mftNode as SysFile).LastAccess = AccessedOn;
                    (mftNode as SysFile).Created = CreatedOn;
                    (mftNode as SysFile).Attributes = attributes;
                }
                else if (isDirectory)
                {
                    (mftNode as SysFolder).Modified = ModifiedOn;
                    (mftNode as SysFolder).LastAccess = AccessedOn;
                    (mftNode as SysFolder).Created = CreatedOn;
                    (mftNode as SysFolder).Attributes = attributes;
                }
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Stores size and location of a file's content. Non-resident content gets allocated and
        /// real sizes from offsets 40 and 48 and a run list decoded by ReadDataRun and sliced by
        /// DoDataRunSlices, kept in VMReaderStream. Resident content keeps its record position
        /// instead. Folders get nothing. Always returns true, so it never ends the attribute walk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadAttributeData(long currentMFTRecordDiskOffset, int currentMFTIndex, int startIndex, ref byte[] dataBuffer, int attributeStartIndex, bool isDirectory, ref object mftNode, int dataAttributeCounter, int mftIndex)
        {
            bool status = true;

            bool isResidentData = false;
            if (dataBuffer[startIndex] == 0)
                isResidentData = true;
            else
                isResidentData = false;

            // Only the data attribute whose ordinal matches ConsiderNTFSDataAttributeIndex is
            // used; the others return success so the walk continues.
            if (dataAttributeCounter != ConfigurationSettings.ConsiderNTFSDataAttributeIndex)
                return true;
            if (!isResidentData && !isDirectory)
            {
                #region - Read data from MFT record -

                startIndex = attributeStartIndex + 40;
                long sizeOnDisk = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;

                long actualSize = BitConverter.ToInt64(dataBuffer, startIndex);
                startIndex += 8;


                startIndex = attributeStartIndex + 4;
                // Attribute length, read as Int16 at offset 4, bounds the run list together with
                // the run offset at 32.
                int nLengthOfAttribute = BitConverter.ToInt16(dataBuffer, startIndex);

                startIndex = attributeStartIndex + 32;
                short dataRunsOffset = BitConverter.ToInt16(dataBuffer, startIndex);
                int dataRunLength = attributeStartIndex + dataRunsOffset;
                List<DataRunAttribute> dataRuns;
                // The first index passed is the end of the run list, the second its start.
                if (ReadDataRun(dataBuffer, attributeStartIndex + nLengthOfAttribute, dataRunLength, out dataRuns))
                {
                    if (dataRuns != null && dataRuns.Count > 0)
                    {
                        if (!isDirectory)
                        {
                            DoDataRunSlices(actualSize, ref dataRuns);
                            if (dataRuns != null && dataRuns.Count > 0)
                            {
                                foreach (var item in dataRuns)
                                {
                                    if (m_VHDInternalData == null)
                                        m_VHDInternalData = new HashSet<long>();
                                    // Run starts are recorded so the formatted sweep skips slots
                                    // at these offsets.
                                    if (!m_VHDInternalData.Contains(item.VCNOffset))
                                        m_VHDInternalData.Add(item.VCNOffset);
                                }
                            }
                            (mftNode as SysFile).VMReaderStream = dataRuns;
                        }
                    }
                }
                (mftNode as SysFile).IsDataResident = isResidentData;
                (mftNode as SysFile).ActualSize = actualSize;
                (mftNode as SysFile).SizeOnDisk = sizeOnDisk;
                #endregion
            }
            else
            {
                // Resident content lives inside the record: ActualSize is the content length at
                // offset 16, ReaderStream the record's disk offset and VMReaderStream this
                // attribute's offset in the record plus 24.
                if (!isDirectory)
                {
                    (mftNode as SysFile).IsDataResident = isResidentData;
                    (mftNode as SysFile).ActualSize = BitConverter.ToUInt32(dataBuffer, attributeStartIndex + 16);
                    (mftNode as SysFile).SizeOnDisk = Common.MFTRecordSize;
                    (mftNode as SysFile).ReaderStream = currentMFTRecordDiskOffset + mftIndex;
                    (mftNode as SysFile).VMReaderStream = currentMFTIndex + 24;
                }
            }
            return status;
        }

        /// <summary>
        /// Walks the entries of a resident attribute list, advancing by each entry's record length
        /// and reading the reference number of file name entries; it returns false in every case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadAttributeListData(long currentMFTRecordDiskOffset, int currentMFTRecord, int startIndex, ref byte[] dataBuffer, int attributeStartIndex, bool isDirectory, ref object mftNode, int dataAttributeCounter)
        {
            bool status = false;
            int localStartIndex = startIndex;
            if (dataBuffer[localStartIndex] == 0)
            {
                localStartIndex += 8;
                uint attributeLength = BitConverter.ToUInt32(dataBuffer, localStartIndex);
                localStartIndex += 4;
                ushort currentAttributeOffset = BitConverter.ToUInt16(dataBuffer, localStartIndex);
                localStartIndex += 2;
                localStartIndex += 2;
                startIndex = attributeStartIndex + currentAttributeOffset;
                uint attributeEnd = (uint)localStartIndex + attributeLength;
                while (localStartIndex < attributeEnd)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    startIndex = localStartIndex;
                    uint attributeType = BitConverter.ToUInt32(dataBuffer, startIndex);
                    startIndex += 4;
                    short attributeRecordLength = BitConverter.ToInt16(dataBuffer, startIndex);
                    startIndex += 2;
                    if (attributeType == 0x30)
                    {
                        startIndex += 2;    /*Name Length*/
                        startIndex += 8;    /* Starting VCN*/
                        int mftRecordReferenceNumber = BitConverter.ToInt32(dataBuffer, startIndex); //Can be used to save time during reading
                    }
                    localStartIndex += attributeRecordLength;
                }
            }
            return status;
        }
        #endregion

        #region - Attributes -

        /// <summary>
        /// Accepts the listed type codes and 0x20; GetMFTFile treats false as the end of a record's
        /// attributes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsValidAttributeIdentifier(uint attributeIdentifier)
        {
            bool status = false;
            switch (attributeIdentifier)
            {
                #region - Known Identifier Defined By Microsoft - NTFS System File Guide
                case 0x0010:
                case 0x0080:
                case 0x00E0:
                case 0x00D0:
                case 0x0030:
                case 0x00A0:
                case 0x0090:
                case 0x0100:
                case 0x0040:
                case 0x00F0:
                case 0x00C0:
                case 0x0050:
                case 0x00B0:
                case 0x0070:
                case 0x0060:
                    status = true;
                    break;
                #endregion

                #region - Unknown Identifier -
                default:
                    if (attributeIdentifier == 0x20)
                    {
                        status = true;
                        return status;
                    }
                    break;
                #endregion

            }
            return status;
        }
        #endregion

        #region - Data Slice Specific -

        /// <summary>
        /// Trims the runs to the file's real size and cuts runs longer than
        /// DefaultChunckSizeToWrite into chunks of that size; ClusterLength is in bytes here.
        /// Example: one 16384-byte run for a 10000-byte file becomes 10000, and with a chunk size
        /// of 4096 turns into runs at o, o+4096 and o+8192, the last 10000 − 8192 = 1808 bytes. Two
        /// 8192-byte runs for 12000 bytes leave the last at 3808. The list is replaced; the result
        /// is always false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DoDataRunSlices(long actualSize, ref List<DataRunAttribute> dataRuns)
        {
            bool status = false;
            List<DataRunAttribute> dataRunsTemp = null;
            if (dataRuns == null)
                return status;
            long totalCluster = 0;

            if (dataRuns.Count == 1)
            {
                if (actualSize < dataRuns[0].ClusterLength)
                {
                    dataRuns[dataRuns.Count - 1].ClusterLength = actualSize;
                }
            }
            else
            {
                foreach (DataRunAttribute item in dataRuns)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    totalCluster = totalCluster + item.ClusterLength;
                }
                if (actualSize < totalCluster)
                {
                    dataRuns[dataRuns.Count - 1].ClusterLength = (actualSize - (totalCluster - dataRuns[dataRuns.Count - 1].ClusterLength));
                }
            }
            foreach (DataRunAttribute item in dataRuns)
            {
                if (_isStopScan)
                {
                    break;
                }
                long offsetStore = item.VCNOffset;
                if (item.ClusterLength > ConfigurationSettings.DefaultChunckSizeToWrite)
                {
                    long iterator = 0;
                    while (iterator < item.ClusterLength)
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        iterator = iterator + ConfigurationSettings.DefaultChunckSizeToWrite;
                        DataRunAttribute dataRun = new DataRunAttribute();
                        dataRun.VCNOffset = offsetStore;
                        dataRun.ClusterLength = ConfigurationSettings.DefaultChunckSizeToWrite;

                        if (dataRunsTemp == null)
                            dataRunsTemp = new List<DataRunAttribute>();
                        dataRunsTemp.Add(dataRun);
                        offsetStore = offsetStore + ConfigurationSettings.DefaultChunckSizeToWrite;
                    }
                    // The loop overshoots when the run is not a whole number of chunks, so the
                    // last chunk is cut back to the remainder.
                    if (iterator > item.ClusterLength)
                    {
                        if (dataRunsTemp != null && dataRunsTemp.Count > 0)
                        {
                            dataRunsTemp[dataRunsTemp.Count - 1].ClusterLength = (item.ClusterLength - (iterator - ConfigurationSettings.DefaultChunckSizeToWrite));
                        }
                    }
                }
                else
                {
                    if (dataRunsTemp == null)
                        dataRunsTemp = new List<DataRunAttribute>();
                    dataRunsTemp.Add(item);
                }
            }
            dataRuns = dataRunsTemp;
            return status;
        }

        /// <summary>
        /// Decodes an NTFS run list from dataRunStartOffsetInMFTFileRecord up to the end index
        /// attributeLength. Each run begins with a header byte: low nibble is the byte count of the
        /// length, high nibble that of the offset, both little-endian and scaled by
        /// BytesPerCluster. Example with 4096-byte clusters: header 0x31, length 0x20 and offset
        /// bytes 00 10 00 give 131072 bytes at 4096 × 4096 plus the partition offset. A zero header
        /// ends the list; true means at least one run was added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDataRun(byte[] dataBuffer, int attributeLength, int dataRunStartOffsetInMFTFileRecord, out List<DataRunAttribute> dataRuns)
        {
            bool status = false;
            dataRuns = null;
            DataRunAttribute dataRun;

            try
            {
                while (dataRunStartOffsetInMFTFileRecord < attributeLength)
                {
                    if (_isStopScan)
                    {
                        break;
                    }
                    dataRun = new DataRunAttribute();
                    byte dataRunInfo = dataBuffer[dataRunStartOffsetInMFTFileRecord];
                    dataRunStartOffsetInMFTFileRecord++;
                    if (dataRunInfo == 0)
                    {
                        break;
                    }
                    byte firstHalf = (byte)(dataRunInfo & 0x0f);
                    byte secondHalf = (byte)((dataRunInfo & 0xf0) >> 4);

                    if (firstHalf > 0)
                    {
                        byte[] byteData = new byte[8];
                        try
                        {
                            Array.Copy(dataBuffer, dataRunStartOffsetInMFTFileRecord, byteData, 0, firstHalf);
                            dataRun.LogicalClusterLength = BitConverter.ToInt64(byteData, 0);
                            dataRun.ClusterLength = dataRun.LogicalClusterLength * _currentPartitionInfo.BytesPerCluster;
                        }
                        catch (Exception exc)
                        {
                            LoggerInstance.Error(exc.Message);
                            LoggerInstance.Error(exc.StackTrace);
                        }
                    }
                    dataRunStartOffsetInMFTFileRecord += firstHalf;

                    if (secondHalf > 0)
                    {
                        byte[] byteData = new byte[8];
                        try
                        {
                            Array.Copy(dataBuffer, dataRunStartOffsetInMFTFileRecord, byteData, 0, secondHalf);
                            dataRun.LogicalVCNOffsetInCluster = BitConverter.ToInt64(byteData, 0);
                            dataRun.VCNOffset = dataRun.LogicalVCNOffsetInCluster * _currentPartitionInfo.BytesPerCluster + _currentPartitionInfo.Offset;
                            // A carved candidate starting where a real file's run starts belongs
                            // to that file, so it is removed from the raw candidates.
                            if (_RawFiles != null && _RawFiles.Count > 0 && _RawFiles.ContainsKey(dataRun.VCNOffset))
                            {
                                _RawFiles.Remove(dataRun.VCNOffset);
                            }
                        }
                        catch (Exception exc)
                        {
                            LoggerInstance.Error(exc.Message);
                            LoggerInstance.Error(exc.StackTrace);
                        }

                        // A set top bit in the last offset byte makes the offset negative:
                        // DoTwosComplement turns it into its magnitude and the run is marked Down.
                        if (dataBuffer[dataRunStartOffsetInMFTFileRecord + secondHalf - 1] > 127)
                        {
                            dataRun.OffsetRealtiveToPreviousOperation = DataRunAttribute.Operation.Down;
                            dataRun.LogicalVCNOffsetInCluster = DoTwosComplement(dataRun.LogicalVCNOffsetInCluster);
                            dataRun.VCNOffset = dataRun.LogicalVCNOffsetInCluster * _currentPartitionInfo.BytesPerCluster + _currentPartitionInfo.Offset;
                        }
                        else
                        {
                            dataRun.OffsetRealtiveToPreviousOperation = DataRunAttribute.Operation.Up;
                        }

                        // Offsets after the first are relative to the previous run. Example:
                        // previous cluster 1000 and offset field 0x0100 give 1256 (Up); field
                        // 0xFF00 gives 1000 − 256 = 744 (Down).
                        if (dataRuns != null && dataRuns.Count > 0)
                        {
                            if (dataRun.OffsetRealtiveToPreviousOperation == DataRunAttribute.Operation.Up)
                            {
                                dataRun.VCNOffset += dataRuns[dataRuns.Count - 1].VCNOffset;
                                dataRun.LogicalVCNOffsetInCluster += dataRuns[dataRuns.Count - 1].LogicalVCNOffsetInCluster;
                                dataRun.VCNOffset = dataRun.LogicalVCNOffsetInCluster * _currentPartitionInfo.BytesPerCluster + _currentPartitionInfo.Offset;
                            }
                            else if (dataRun.OffsetRealtiveToPreviousOperation == DataRunAttribute.Operation.Down)
                            {
                                dataRun.VCNOffset = dataRuns[dataRuns.Count - 1].VCNOffset - dataRun.VCNOffset;
                                dataRun.LogicalVCNOffsetInCluster = dataRuns[dataRuns.Count - 1].LogicalVCNOffsetInCluster - dataRun.LogicalVCNOffsetInCluster;
                                dataRun.VCNOffset = dataRun.LogicalVCNOffsetInCluster * _currentPartitionInfo.BytesPerCluster + _currentPartitionInfo.Offset;
                                // A negative result throws, which the outer catch logs, returning
                                // false.
                                if (dataRun.VCNOffset < 0)
                                {
                                    throw new NotImplementedException("Unknown Sceneriofound i.e current Data Run negative offset");
                                }
                            }
                        }
                    }

                    dataRunStartOffsetInMFTFileRecord += secondHalf;

                    if (dataRuns == null)
                        dataRuns = new List<DataRunAttribute>();

                    if (secondHalf > 0)
                    {
                        ReadDataRun(ref dataRun);
                        dataRuns.Add(dataRun);
                    }
                }
                if (dataRuns != null && dataRuns.Count > 0)
                    status = true;
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc.Message);
                LoggerInstance.Error(exc.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Adds the run to its own DataRuns list, which Logging prints as the inner runs; always
        /// returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDataRun(ref DataRunAttribute currentDataRunAttribute)
        {
            bool status = false;
            if (currentDataRunAttribute.DataRuns == null)
                currentDataRunAttribute.DataRuns = new List<DataRunAttribute>();
            currentDataRunAttribute.DataRuns.Add(currentDataRunAttribute);
            status = true;
            return status;
        }

        /// <summary>
        /// Returns the magnitude of a negative offset that was read from fewer than eight bytes and
        /// zero-extended. It counts the zero nibbles above the value, negates it, then clears that
        /// many top nibbles of the result. Example: bytes 00 FF read as 0xFF00 have six zero top
        /// bytes, twelve nibbles; negation gives 0xFFFFFFFFFFFF0100, and clearing twelve nibbles
        /// leaves 0x0100, which is 256.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long DoTwosComplement(long offset)
        {
            byte[] data = null;
            data = BitConverter.GetBytes(offset);
            int index = data.Length - 1;
            int fillRemaining = 0;
            while (index >= 0)
            {
                if (_isStopScan)
                {
                    break;
                }
                if ((data[index] & 0xF0) == 0)
                {
                    fillRemaining++;
                    if ((data[index] & 0x0f) == 0)
                        fillRemaining++;
                }
                else
                {
                    break;
                }
                index--;
            }

            long result = ~(offset) + 1;

            data = BitConverter.GetBytes(result);
            index = data.Length - 1;
            for (int iter = 0; iter < fillRemaining; iter++)
            {
                if (_isStopScan)
                {
                    break;
                }
                // Even steps clear a byte's high nibble, odd steps its low nibble and then move
                // down one byte, so nibbles are cleared from the top in the order they were
                // counted.
                if (iter == 0 || iter % 2 == 0)
                {
                    data[index] &= 0x0f;
                }
                else
                {
                    data[index] &= 0xf0;
                    index--;
                }
            }

            result = BitConverter.ToInt64(data, 0);
            return result;
        }
        #endregion

        #endregion

        #region - Reports Generation -

        /// <summary>
        /// Writes a folder, or a file with all its fields and data runs including each run's inner
        /// list, to the info log, but only when IsDetailedLoggingEnabled is true. Returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Logging(object sysObject)
        {
            bool status = false;
            if (IsDetailedLoggingEnabled)
            {
                if (sysObject is SysFolder)
                {
                    #region - Write To Log -
                    SysFolder sysFolder = (sysObject as SysFolder);
                    LoggerInstance.Info(sysFolder);
                    #endregion
                }
                else if (sysObject is SysFile)
                {
                    #region - Write To Log -
                    SysFile sysFile = (sysObject as SysFile);
                    LoggerInstance.Info("Name - '" + sysFile.Name + "' '" + sysFile.FileID.FileNodeNumber + "' Path - '" + sysFile.FilePath + "' NodeNumber - " + sysFile.FileID.FileNodeNumber + " ParentNodeNumber - " + sysFile.FileID.ParentFolderID.FolderNodeNumber + " Deleted - " + sysFile.Deleted + " Modified - " + sysFile.Modified + " Size - " + sysFile.ActualSize + " SizeOnDisk - " + sysFile.SizeOnDisk + " CreatedDate - " + sysFile.Created + " LastAccessedTime - " + sysFile.LastAccess + " AttributeFlag - " + sysFile.Attributes + " IsDataResident - " + sysFile.IsDataResident + " ReaderStreamInfo - " + sysFile.ReaderStream + " VMReaderStreamInfo - " + sysFile.VMReaderStream);
                    #endregion

                    #region - Start Logging of DataRuns -
                    if (sysFile.VMReaderStream is List<DataRunAttribute>)
                    {
                        List<DataRunAttribute> dataRuns = sysFile.VMReaderStream as List<DataRunAttribute>;
                        int iter = 0;
                        if (dataRuns != null && dataRuns.Count > 0)
                        {
                            LoggerInstance.Info("RaiseFileFoundEvent DataRuns fonud.");
                            foreach (DataRunAttribute item in dataRuns)
                            {
                                if (_isStopScan)
                                {
                                    break;
                                }
                                LoggerInstance.Info("LogicalVCNOffsetInCluster-" + item.LogicalVCNOffsetInCluster + ",LogicalClusterLength-" + item.LogicalClusterLength + ",ClusterLength-" + item.ClusterLength + ",OffsetRealtiveToPreviousOperation-" + item.OffsetRealtiveToPreviousOperation + ",VCNOffset-" + item.VCNOffset);
                                if (item.DataRuns != null && item.DataRuns.Count > 0)
                                {
                                    foreach (DataRunAttribute dataK in item.DataRuns)
                                    {
                                        iter++;
                                        LoggerInstance.Info("Count-" + iter + "Internal LogicalVCNOffsetInCluster-" + dataK.LogicalVCNOffsetInCluster + ",LogicalClusterLength-" + dataK.LogicalClusterLength + ",ClusterLength-" + dataK.ClusterLength + ",OffsetRealtiveToPreviousOperation-" + dataK.OffsetRealtiveToPreviousOperation + ",VCNOffset-" + dataK.VCNOffset);
                                    }
                                }
                            }
                        }
                        else
                        {
                            LoggerInstance.Info("No Run time Data found : ");
                        }
                        #endregion
                    }
                }
            }
            return status;
        }

        #region - Create Directory -

        /// <summary>
        /// Appends the partition label to the static report directory in place and returns the new
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetDestinationReportPath()
        {
            AllCSVReportDirectoryPath = AllCSVReportDirectoryPath + _currentPartitionInfo.PartitionLabel + "\\";
            return AllCSVReportDirectoryPath;
        }

        /// <summary>
        /// Returns true when the directory exists or could be created; a creation failure is logged
        /// and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateDestinationReportPath(string reportPath)
        {
            bool status = System.IO.Directory.Exists(reportPath);
            if (!status)
            {
                try
                {
                    DirectoryInfo di = System.IO.Directory.CreateDirectory(reportPath);
                    status = di.Exists;
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error("Failed to create path :" + reportPath);
                    LoggerInstance.Error(ex.StackTrace);
                }
            }
            return status;
        }

        /// <summary>
        /// Opens one writer per enabled report, named from
        /// ConfigurationSettings.GetDateTimeForReports, the partition label and the report kind.
        /// The failed-items report is placed under FAT16Reader's report directory, the others under
        /// this class's. Returns true if any writer was opened.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateCSVReports()
        {
            bool status = false;

            if (ConfigurationSettings.IsErrorReportsGenerated)
            {
                _csvWriter[0] = new CSVWriter(FAT16Reader.AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel.ToString() + " - Scan Report(Failed Items).csv");
                _count++;
                status = true;
            }
            if (ConfigurationSettings.IsCSVReportGeneratedForNTFS)
            {
                _csvWriter[1] = new CSVWriter(AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel.ToString() + " - " + FAT32Reader.AllFilesCSVReportFileName + ".csv");
                _csvWriter[2] = new CSVWriter(AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel.ToString() + " - AllFolders.csv");
                status = true;
            }
            if (ConfigurationSettings.IsReportGeneratedForOrphans)
            {
                _csvWriter[7] = new CSVWriter(AllCSVReportDirectoryPath + ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel.ToString() + " - Orphans.csv");
                status = true;
            }
            return status;
        }
        #endregion
        #endregion

        #region - Utilities -

        /// <summary>
        /// True when the parent node number of a folder or file is a key of the index; an empty or
        /// null index and any other object type give false. A key that AddFile created for a parent
        /// not yet arrived counts as found too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsParentAlreadyFoundIn(Dictionary<long, Dictionary<long, object>> allFolders, object child)
        {
            bool status = false;
            if (child is SysFolder)
            {
                SysFolder folder = child as SysFolder;
                if (allFolders != null && allFolders.Count > 0 && allFolders.ContainsKey(folder.ParentFolderID))
                    status = true;
            }
            else if (child is SysFile)
            {
                SysFile file = child as SysFile;
                if (allFolders != null && allFolders.Count > 0 && allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    status = true;
            }
            return status;
        }

        /// <summary>
        /// True when the folder's parent is waiting in the pending set; null or empty sets give
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsParentPending(Dictionary<long, SysFolder> pendingFolders, SysFolder child)
        {
            bool status = false;
            if (pendingFolders != null && pendingFolders.Count > 0 && pendingFolders.ContainsKey(child.ParentFolderID))
                status = true;
            return status;
        }

        /// <summary>
        /// Builds the display path of a folder or file from registered parents. An entry directly
        /// under the root gets label, root name and its own name; otherwise the method climbs
        /// through _allFolders[id][id], prefixing each ancestor's name until it reaches the root.
        /// PathSequence records each node number and name met, and a file's path is also appended
        /// to FilePath. Exceptions are logged, for example when PathSequence already holds a
        /// number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPath(object mftNode)
        {
            bool status = false;
            try
            {
                if (mftNode is SysFolder)
                {
                    SysFolder folder = mftNode as SysFolder;
                    if (folder.PathSequence == null)
                        folder.PathSequence = new Dictionary<long, string>();
                    if (folder.ParentFolderID == RootFolderNodeNumberInNTFS)
                    {
                        if (folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS)
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")";
                        }
                        else
                        {
                            folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")" + @"\" + folder.Name;
                        }
                        folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);
                        if (_allFolders.ContainsKey(folder.ParentFolderID))
                        {
                            folder.PathSequence.Add(folder.ParentFolderID, (_allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder).Name);
                        }
                    }
                    else
                    {
                        status = true;
                        string tempPath = "";
                        // Falls back to the orphan folder, which must already be registered or the
                        // indexer throws.
                        SysFolder rootFolder = _allFolders[-1][-1] as SysFolder;
                        if (_allFolders.ContainsKey(folder.ParentFolderID))
                            rootFolder = _allFolders[folder.ParentFolderID][folder.ParentFolderID] as SysFolder;
                        folder.PathSequence.Add(folder.FolderID.FolderNodeNumber, folder.Name);
                        // Example: folder C under B under A under the root gives
                        // \Label\RootName(NTFS label)\A\B\C, with A and B added in front as the
                        // climb passes them.
                        while (status)
                        {
                            if (_isStopScan)
                            {
                                break;
                            }
                            if (rootFolder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS)
                            {
                                folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")" + @tempPath + @"\" + folder.Name;
                                folder.PathSequence.Add(rootFolder.FolderID.FolderNodeNumber, rootFolder.Name);
                                break;
                            }
                            else
                            {
                                tempPath = @"\" + rootFolder.Name + tempPath;
                                folder.PathSequence.Add(rootFolder.FolderID.FolderNodeNumber, rootFolder.Name);
                            }
                            if (_allFolders.ContainsKey(rootFolder.ParentFolderID))
                                rootFolder = _allFolders[rootFolder.ParentFolderID][rootFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                // An ancestor missing from the index ends the climb, and the last
                                // folder reached supplies its stored FolderPath as the prefix.
                                folder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + rootFolder.FolderPath + @"\" + folder.Name;
                                folder.PathSequence.Add(rootFolder.FolderID.FolderNodeNumber, rootFolder.Name);
                                break;
                            }
                        }
                        status = true;
                    }
                }
                else if (mftNode is SysFile)
                {
                    SysFile file = mftNode as SysFile;

                    // A file whose parent is not registered starts from the orphan folder, so its
                    // path is built under it.
                    SysFolder parentFolder = _allFolders[-1][-1] as SysFolder;
                    if (_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    {
                        parentFolder = _allFolders[file.FileID.ParentFolderID.FolderNodeNumber][file.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                    }
                    if (parentFolder.ParentFolderID == RootFolderNodeNumberInNTFS)
                    {
                        if (parentFolder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS)
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")" + @"\" + file.Name;
                        }
                        else
                        {
                            file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")" + @"\" + parentFolder.Name + @"\" + file.Name;
                        }
                    }
                    else
                    {
                        status = true;
                        string tempPath = "";
                        SysFolder rootFolder = _allFolders[-1][-1] as SysFolder;
                        if (_allFolders.ContainsKey(parentFolder.ParentFolderID))
                            rootFolder = _allFolders[parentFolder.ParentFolderID][parentFolder.ParentFolderID] as SysFolder;
                        while (status)
                        {
                            if (_isStopScan)
                            {
                                break;
                            }
                            if (rootFolder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS)
                            {
                                file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + Common.RootFolderName + "(" + Common.NTFS_Label + ")" + @tempPath + @"\" + parentFolder.Name + @"\" + file.Name;
                                break;
                            }
                            else
                            {
                                tempPath = @"\" + rootFolder.Name + tempPath;
                            }
                            if (_allFolders.ContainsKey(rootFolder.ParentFolderID))
                                rootFolder = _allFolders[rootFolder.ParentFolderID][rootFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                file.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + rootFolder.FolderPath + @"\" + file.Name;
                                break;
                            }
                        }
                        status = true;
                    }
                    if (file.FilePath == null)
                        file.FilePath = new List<string>();
                    file.FilePath.Add(file.FolderPath);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return status;
        }

        /// <summary>
        /// Entry point for every file found. A clashing node number is renumbered first; the file
        /// is added at once when its parent is the root or already registered, and otherwise parked
        /// in _allPendingFiles under its number. A file AddFile rejects for a duplicate path is
        /// dropped with no event and no report row.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileFoundEvent(SysFile file)
        {
            bool exist = false;
            if (file != null)
            {
                if (_allFiles == null)
                    _allFiles = new HashSet<long>();

                while (_allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _mftNodeNumber++;
                }
                if ((file.FileID.ParentFolderID.FolderNodeNumber == 5 || _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber)) && !_allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    if (!AddFile(file, ref _allFiles))
                        return;
                    exist = true;
                    if (eFileFoundEvent != null)
                    {
                        eFileFoundEvent(file);
                        Logging(file);
                    }
                }
                else
                {
                    if (_allPendingFiles == null)
                        _allPendingFiles = new Dictionary<long, SysFile>();
                    if (!_allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                    {
                        _allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                    }
                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (_allDuplicateFiles == null)
                            _allDuplicateFiles = new Dictionary<long, SysFile>();
                        _allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                    }
                }
                if (ConfigurationSettings.IsCSVReportGeneratedForNTFS)
                {
                    if (exist)
                    {
                        _csvWriter[1].AddRow(file);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for every folder found: renumbers a clashing node number, adds the folder
        /// when it is the root, sits directly under the root or has a registered parent, and
        /// otherwise parks it in _allPendingFolders. Added folders go to eFolderFoundEvent and the
        /// folder report; exceptions are logged and swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            bool exist = false;
            try
            {
                if (folder != null)
                {
                    if (_allFolders == null)
                        _allFolders = new Dictionary<long, Dictionary<long, object>>();

                    while (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        folder.FolderID.FolderNodeNumber = _mftNodeNumber++;
                    }
                    if ((folder.FolderID.FolderNodeNumber == RootFolderNodeNumberInNTFS || folder.ParentFolderID == RootFolderNodeNumberInNTFS || _allFolders.ContainsKey(folder.ParentFolderID)) && !_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        if (!AddFolder(folder, ref _allFolders))
                            return;
                        if (eFolderFoundEvent != null)
                        {
                            eFolderFoundEvent(folder);
                            Logging(folder);
                        }
                        exist = true;
                    }
                    else
                    {
                        if (_allPendingFolders == null)
                            _allPendingFolders = new Dictionary<long, SysFolder>();
                        if (!_allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                        {
                            _allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                        }
                        if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                        {
                            if (_allDuplicateFolders == null)
                                _allDuplicateFolders = new Dictionary<long, SysFolder>();
                            _allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                        }
                    }
                    if (ConfigurationSettings.IsCSVReportGeneratedForNTFS)
                    {
                        if (exist)
                        {
                            _csvWriter[2].AddRow(folder);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LoggerInstance.Error(exc.Message);
                LoggerInstance.Error(exc.StackTrace);
            }
        }
        #endregion

        #region - Utility Functions -

        /// <summary>
        /// Clears and drops every collection of the previous scan and restores the synthetic
        /// counter, so clashes are numbered from 4294967295 again; RegisteredPath is emptied but
        /// kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Reset()
        {
            if (_allFiles != null && _allFiles.Count > 0)
                _allFiles.Clear();
            _allFiles = null;
            if (_allFolders != null && _allFolders.Count > 0)
                _allFolders.Clear();
            _allFolders = null;
            if (_allPendingFiles != null && _allPendingFiles.Count > 0)
                _allPendingFiles.Clear();
            _allPendingFiles = null;
            if (_allPendingFolders != null && _allPendingFolders.Count > 0)
                _allPendingFolders.Clear();
            _allPendingFolders = null;
            if (_allDuplicateFiles != null && _allDuplicateFiles.Count > 0)
                _allDuplicateFiles.Clear();
            _allDuplicateFiles = null;
            if (_allDuplicateFolders != null && _allDuplicateFolders.Count > 0)
                _allDuplicateFolders.Clear();
            if (RegisteredPath != null && RegisteredPath.Count > 0)
                RegisteredPath.Clear();
            _allDuplicateFolders = null;

            _count = 0;
            _currentBytesRead = 0;
            _mftNodeNumber = 4294967295;
            m_boolIsRawFilesNodeCreated = false;
        }

        /// <summary>
        /// Requests a stop: loops check the flag between steps, so a scan returns after the current
        /// record or buffer with partial results.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopScan()
        {
            _isStopScan = true;
        }
        #endregion
        #endregion
        #endregion
        #endregion

        /// <summary>
        /// Runs both pending passes, folders before files, so entries parked by records raised
        /// outside a scan can still be placed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessPendingEntries()
        {
            {
                ProcessPendingMFTFolderEntries(null);
                ProcessPendingMFTFileEntries(null);
            }
        }
    }
}
