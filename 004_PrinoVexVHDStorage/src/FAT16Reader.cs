using System.Collections.Generic;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using PrinoVex.IO;

namespace PrinoVex.VHDStorage
{
    public class FAT16Reader : IFileSystemReader
    {
        VHDReader _storageReaderInstance = null;
        PartitionInfo _currentPartitionInfo = null;
        SysReader _sysStorageReaderInstance = null;
        public static string AllCSVReportDirectoryPath = ("Reports\\");

        public event DelFileFound eFileFoundEvent;
        public event DelFolderFound eFolderFoundEvent;
        public event UpdatePercent eUpdatePercent;

        public FAT16Reader(VHDReader storageReaderInstance, PartitionInfo currentPartitionInfo, SysReader sysStorageReaderInstance)
        {
            _storageReaderInstance = storageReaderInstance;
            _currentPartitionInfo = currentPartitionInfo;
            _sysStorageReaderInstance = sysStorageReaderInstance;
        }

        public string ReaderID
        {
            get { return _currentPartitionInfo.PartitionID.ReaderId; }
            set { _currentPartitionInfo.PartitionID.ReaderId = value; }
        }

        public long PartitionOffset
        {
            get { return _currentPartitionInfo.Offset; }
        }

        public SysReader CurrentSysStorageReaderInstance
        {
            get { return _sysStorageReaderInstance; }
        }

        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            return false;
        }

        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            return false;
        }

        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            return false;
        }

        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            return null;
        }

        public SysFile GetFile(FileID fileID)
        {
            return null;
        }

        public bool Remove(FileID fileID)
        {
            return false;
        }

        public bool ObtainStrayFileOffset(out List<long> p_lstStrayFilesOffset)
        {
            p_lstStrayFilesOffset = null;
            return false;
        }

        internal bool CloneReader(out VHDReader p_objStorageReader, out PartitionInfo p_objPartitionInfo, out SysReader p_objSysStorageReader)
        {
            p_objStorageReader = null;
            p_objPartitionInfo = null;
            p_objSysStorageReader = null;
            return false;
        }

        public void StopScan()
        {
        }
    }
}
